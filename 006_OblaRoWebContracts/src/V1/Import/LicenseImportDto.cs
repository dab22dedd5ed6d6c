namespace OblaRo.Web.Contracts.V1.Import;

/// <summary>
/// Represents the data required to import a license into the system, 
/// including provider information and the identification details of both
/// the license and its associated owner user.
/// </summary>
public sealed record LicenseImportDto(
    string Provider,
    string ProviderRef,
    string OwnerUserProvider,
    string OwnerUserProviderRef
);
