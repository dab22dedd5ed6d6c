/*
 * Quote request listing the items to price, plus optional top-up credits that default to null.
 */
using System.Collections.Generic;

namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record ProSyncQuoteRequest(
    IReadOnlyList<ProSyncQuoteItemRequest> Items,
    decimal? TopUpCredits = null);
