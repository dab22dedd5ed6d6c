/*
 * One quoted item: a duration in hours, its credit amount and an optional subject identifier.
 */
namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record ProSyncQuoteItemDto(
    decimal DurationHours,
    decimal Credits,
    string? SubjectId = null);
