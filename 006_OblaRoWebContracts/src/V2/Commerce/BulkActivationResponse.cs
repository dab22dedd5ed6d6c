using System.Collections.Generic;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>Response payload for a bulk activation request.</summary>
/// <param name="WalletId">Id of the wallet whose balance was affected.</param>
/// <param name="Results">Per-client outcomes, in the same order as the request.</param>
/// <param name="TotalCharged">Total credits debited across all successful items.</param>
/// <param name="WalletBalanceAfter">Wallet balance after this operation completes.</param>
public sealed record BulkActivationResponse(
    string WalletId,
    IReadOnlyList<BulkActivationResultDto> Results,
    decimal TotalCharged,
    decimal WalletBalanceAfter);
