/*
 * Levels for matching a record search query, read from IRecordSearchOptions.QueryMatchLevel.
 */
namespace OblaRo.Data;

using System;

[Flags]
public enum RecordSearchQueryMatchLevel
{
    None,
    Exact,
    BeginsWith,
    Contains
}
