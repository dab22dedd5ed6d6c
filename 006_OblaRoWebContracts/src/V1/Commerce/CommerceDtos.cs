/*
 * Declares immutable commerce records: an intent request, a response pairing the intent with its
 * fulfillment outcome, and a paged entitlement listing.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

public sealed record CreateIntentRequest(string ProductId, string ProductPriceId, int Quantity, decimal Subtotal, FulfillmentPlanDto Fulfillment);

public sealed record CreateIntentResponse(IntentDto Intent, FulfillmentOutcomeDto Fulfillment);

public sealed record EntitlementsPageDto(
    int Page, int PageSize, int Total,
    IReadOnlyList<EntitlementDto> Items);

/// <summary>
/// MaxRedemptionValue is nullable, so an entitlement may carry no maximum.
/// </summary>
public sealed record EntitlementDto(
    string PolicyId, string Name, string ProductId, string PriceId,
    EntitlementPolicyTermDto Term, decimal QuantityPerTerm,
    decimal? MaxRedemptionValue, DateTimeOffset CreatedAt, int Available);
