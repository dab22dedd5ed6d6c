using System.Linq;
using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Represents the status of a payment intent in the purchase process.
/// </summary>
/// <remarks>Use this enumeration to track the lifecycle of a payment intent, from creation through completion,
/// cancellation, expiration, or error. Each value indicates a specific stage or outcome in the intent's
/// lifespan.</remarks>
public enum IntentStatusDto { Created, Checkout, Completed, Canceled, Expired, Error }
