/*
 * Describes one record search: an optional query with its match level, filters, an
 * admitted-media-only switch and a result range.
 */
namespace OblaRo.Data;

using OblaRo.Collections;
using System.Collections.Generic;

public interface IRecordSearchOptions
{
    string? Query { get; }
    RecordSearchQueryMatchLevel QueryMatchLevel { get; }
    bool AdmittedMediaOnly { get; }
    IReadOnlyList<RecordSearchFilter> Filters { get; }
    RangeI ResultRange { get; }
}
