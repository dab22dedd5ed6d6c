/*
 * Immutable record holding a grant's identifiers, quantity, value and timestamps.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Expiry and redemption times are nullable, so either may be absent.
/// </summary>
public sealed record EntitlementGrantDto(
    string Id,
    string PolicyId,
    string TermKey,
    decimal Quantity,
    decimal Value,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? RedeemedAt);
