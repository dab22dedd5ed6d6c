namespace OblaRo.Web.Contracts.V1.Import;

/// <summary>
/// Represents a data transfer object used for importing wallet adjustment records.
/// </summary>
public sealed record WalletAdjustmentImportDto(
    string OwnerLicenseProvider,
    string OwnerLicenseProviderRef,
    decimal AdjustmentAmount,
    string Reason
);
