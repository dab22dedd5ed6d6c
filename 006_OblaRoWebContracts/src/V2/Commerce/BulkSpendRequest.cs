using System.Collections.Generic;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Request payload for spending wallet credits to fulfil multiple activations
/// in a single request.
/// </summary>
/// <param name="WalletId">Id of the wallet to draw credits from.</param>
/// <param name="Activations">
/// One entry per client to activate. Each item is processed independently and
/// returns its own result.
/// </param>
public sealed record BulkSpendRequest(
    string WalletId,
    IReadOnlyList<BulkActivationRequestItem> Activations);
