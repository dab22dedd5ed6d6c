/*
 * Asks for a quote on one duration in hours, with an optional subject identifier that defaults to
 * null.
 */
namespace OblaRo.Web.Contracts.V2.Commerce;

public sealed record ProSyncQuoteItemRequest(
    decimal DurationHours,
    string? SubjectId = null);
