/*
 * Objection report column kinds: designations, counters, objections, responses and rulings.
 */
namespace OblaRo.Reporting;

public enum ObjectionReportColumnType
{
    Designations,

    Counters,

    Objections,

    Responses,

    Rulings
}
