/*
 * Quote reply with the priced items, a total credit figure, and two purchase options, one
 * on-demand and one top-up.
 */
using System.Collections.Generic;

namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record ProSyncQuoteResponse(
    IReadOnlyList<ProSyncQuoteItemDto> Items,
    decimal TotalCredits,
    ProSyncPurchaseQuoteDto OnDemand,
    ProSyncPurchaseQuoteDto TopUp);
