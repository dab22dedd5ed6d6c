/*
 * Four field pairs, objection, response, ruling and counter, each plain and PgLnRange.
 */
namespace OblaRo.Reporting;

public enum ObjectionReportFieldType
{
    ObjectionToPgLnRange,
    Objection,

    Response,
    ResponseToPgLnRange,

    Ruling,
    RulingOnPgLnRange,

    CounterToPgLnRange,
    Counter
}
