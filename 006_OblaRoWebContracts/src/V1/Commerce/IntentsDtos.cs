using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// One page of intents. Total counts every matching intent across all pages, so Items may hold
/// fewer than PageSize entries, or none past the last page.
/// </summary>
public sealed record IntentsPageDto(
    int Page,
    int PageSize,
    int Total,
    IReadOnlyList<IntentDto> Items
);

/// <summary>
/// Result of creating an intent: the intent itself plus the fulfillment
/// outcome, when one was produced.
/// </summary>
public sealed record IntentResultDto(
    IntentDto Intent,
    FulfillmentOutcomeDto? Fulfillment
);
