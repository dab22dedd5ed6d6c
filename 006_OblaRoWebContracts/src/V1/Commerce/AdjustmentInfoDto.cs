namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Description of an administrative wallet adjustment that produced this
/// ledger entry.
/// </summary>
public sealed record AdjustmentInfoDto(string WalletEntryId, string Reason);
