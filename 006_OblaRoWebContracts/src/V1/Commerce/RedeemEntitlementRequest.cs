/*
 * Redemption request carrying a policy id, quantity, value, fulfillment plan and an optional UTC
 * offset in minutes.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

public sealed record RedeemEntitlementRequest(
    string PolicyId,
    decimal Quantity,
    decimal Value,
    FulfillmentPlanDto Fulfillment,
    int? UtcOffsetMinutes = null);
