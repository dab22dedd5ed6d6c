namespace OblaRo.Web.Contracts.V1.Import;

/// <summary>
/// Represents a user record to be imported into the system. Contains personal identification
/// details and provider-specific references used for linking external accounts or records.
/// </summary>
public sealed record UserImportDto(
    string FirstName,
    string LastName,
    string Company,
    string Email,
    string Phone,
    string Provider,
    string ProviderRef
);
