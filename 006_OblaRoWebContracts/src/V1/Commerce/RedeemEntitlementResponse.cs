/*
 * Redemption response wrapping one fulfillment outcome, such as a wallet deposit or a feature
 * activation record.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

public sealed record RedeemEntitlementResponse(FulfillmentOutcomeDto Fulfillment);
