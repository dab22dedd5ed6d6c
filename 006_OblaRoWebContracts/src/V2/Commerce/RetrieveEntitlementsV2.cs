namespace OblaRo.Web.Contracts.V2.Commerce;

using System.ComponentModel.DataAnnotations;

/// <summary>
///  Entitlements listing request for a wallet.
/// </summary>
public sealed record RetrieveEntitlementsV2Request(
    [property: Required] string WalletId,
    int? UtcOffsetMinutes = null);

/// <summary>
///  One page of V2 wallet entitlements with their available quantities.
/// </summary>
public sealed record EntitlementsPageV2Dto(
    int Page,
    int PageSize,
    int Total,
    IReadOnlyList<EntitlementV2Dto> Items);

/// <summary>
///  A single V2 wallet entitlement.
/// </summary>
public sealed record EntitlementV2Dto(
    string PolicyId,
    string Name,
    string ProductId,
    string PriceId,
    EntitlementPolicyTermDto Term,
    decimal QuantityPerTerm,
    decimal? MaxRedemptionValue,
    DateTimeOffset CreatedAt,
    int Available);
