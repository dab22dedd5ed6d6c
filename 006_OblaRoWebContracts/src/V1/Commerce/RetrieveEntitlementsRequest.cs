/*
 * Entitlement retrieval request naming one wallet, with an optional UTC offset in minutes.
 */
#nullable enable

namespace OblaRo.Web.Contracts.V1.Commerce;

public sealed record RetrieveEntitlementsRequest(string WalletId, int? UtcOffsetMinutes = null);
