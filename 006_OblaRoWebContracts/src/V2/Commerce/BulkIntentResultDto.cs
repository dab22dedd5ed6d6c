using OblaRo.Web.Contracts.V1.Commerce;

namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Response wrapper for bulk checkout-and-fulfil. Identical shape to
/// <see cref="IntentResultDto"/> but with a bulk fulfillment body.
/// </summary>
public sealed record BulkIntentResultDto(IntentDto Intent, BulkActivationResponse Fulfillment);
