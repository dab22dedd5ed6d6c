namespace OblaRo.Web.Contracts.V2.Commerce;

using System.ComponentModel.DataAnnotations;

/// <summary>
///  Entitlement redemption request for a wallet and policy.
/// </summary>
public sealed record RedeemEntitlementV2Request(
    [property: Required] string WalletId,
    [property: Required] string PolicyId,
    [property: Required] BulkActivationRequestItem Activation,
    int? UtcOffsetMinutes = null);

/// <summary>
///  Redemption result, plus the remaining wallet credit balance.
/// </summary>
public sealed record RedeemEntitlementV2Response(
    string WalletId,
    string PolicyId,
    string FeatureActivationId,
    string Jwt,
    decimal Credits,
    decimal Value,
    decimal WalletBalanceAfter,
    int Available);
