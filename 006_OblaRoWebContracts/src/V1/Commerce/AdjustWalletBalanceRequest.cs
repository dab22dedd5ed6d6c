namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Request to adjust a wallet balance by a delta.
/// </summary>
public sealed record AdjustWalletBalanceRequest(
    string WalletId,
    decimal Offset,
    string Reason);
