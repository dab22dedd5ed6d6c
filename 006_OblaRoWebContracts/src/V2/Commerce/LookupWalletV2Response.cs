/*
 * Returns a wallet identifier, a wallet token and an expiry moment as a DateTimeOffset.
 */
using System;

namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record LookupWalletV2Response(
    string WalletId,
    string WalletToken,
    DateTimeOffset ExpiresAt);
