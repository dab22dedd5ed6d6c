/*
 * Immutable record holding an intent's id, checkout URL and status.
 */
namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Compares by value, so intents with equal fields are equal.
/// </summary>
public sealed record IntentDto(
    string Id,
    string CheckoutUrl,
    IntentStatusDto Status
);
