using System.Collections.Generic;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Request payload for bulk checkout-and-fulfil: creates a single payment
/// intent for the cart total, captures it inline, then debits and activates
/// per item. Designed for reseller phone-redirect checkout.
/// </summary>
/// <param name="WalletId">Id of the wallet to validate / draw prepaid against.</param>
/// <param name="ProductId">Stripe product id backing the shared price point.</param>
/// <param name="ProductPriceId">Stripe price id (e.g. <c>price_XXXXXXXXXXXX</c>).</param>
/// <param name="Activations">
/// One entry per client to activate. Each item is processed independently
/// and returns its own result, with per-item rollback on activation failure.
/// </param>
public sealed record BulkPurchaseRequest(
    string WalletId,
    string ProductId,
    string ProductPriceId,
    IReadOnlyList<BulkActivationRequestItem> Activations);
