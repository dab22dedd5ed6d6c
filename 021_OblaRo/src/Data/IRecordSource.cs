/*
 * Describes one source of records. It gives the record type, location, field info and data
 * context, builds records from IDataRecord rows, and supplies a default filter and order.
 */
namespace OblaRo.Data;

using OblaRo.Collections;
using OblaRo.Models;
using System;
using System.Data;
using System.Diagnostics.Contracts;

public interface IRecordSource
{
    [Pure]
    bool IsSourceForAnyType(params Type[] types);

    IRecordFilter GetDefaultFilter(bool includeDescendantFilters = false);

    /// <summary>
    /// This overload also returns the search filters behind the default filter, which may be null.
    /// </summary>
    IRecordFilter GetDefaultFilter(
        bool includeDescendantFilters,
        out IReadOnlyArray<RecordSearchFilter>? searchFilter);

    IRecordOrder GetDefaultOrder();

    IRecord CreateRecord(IDataRecord data);

    bool IsSource(IRecord record);

    DataFieldsInfo FieldInfo { get; }

    Type RecordType { get; }

    string Location { get; }

    IDataContext DataContext { get; }

    bool TrackChanges { get; }
}
