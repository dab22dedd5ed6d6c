/*
 * Names the fixed record source locations accepted by IRecordSourceProvider.GetSource.
 */
namespace OblaRo.Data;

using OblaRo;
using OblaRo.Models;

public enum RecordSourceLocation
{
    L1Media,
    L2Media,
    L3Media,
    L4Media,
    Limits,
    Notebooks,
    Transcripts,
    Highlighters,
    CaseProperties,
    Users,
    Changes,
    Activity,
}
