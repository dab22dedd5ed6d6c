/*
 * Turns rows read through IDataRecord into typed record objects for one named location, and
 * answers which record types a source serves. CreateRecord first asks the data context for a new
 * record. It then fills that record by copying the row through a DataRecordAdapter, which is
 * cached and reused while the row, serializer and field set stay the same. The two-type variant
 * adds a parent type and an optional parent source for child records. Default filter and order are
 * overridable; the base gives no filter and primary-key order.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;

namespace OblaRo.Data;

public static class RecordSourceExtensions
{
    public static bool IsSourceForType<T>(this IRecordSource s) where T : class, IRecord
        => s.IsSourceForAnyType(typeof(T));
    /// <summary>
    /// Puts the additional types and then type into one array and hands it to the source's array
    /// overload.
    /// </summary>
    public static bool IsSourceForAnyType(this IRecordSource s, Type type, params Type[] additionalTypes) =>
        s.IsSourceForAnyType([.. additionalTypes, type]);
}

/// <summary>
/// NOTE:  NO SERVICES!  A RecordSource should JUST BE A DATA SERIALIZER
///  no injected services except the source location, field names, and serialization functions
/// </summary>
public abstract class RecordSourceBase<TRecord> : IRecordSource<TRecord> where TRecord : class, IRecord
{
    public bool TrackChanges { get; set; } = true; 
    protected RecordSourceBase(RecordSourceLocation sourceTable,
        DataFieldsInfo fieldInfo,
        IDataContext dataContext) :
        this(sourceTable.ToString(), fieldInfo, dataContext)
    { }

    protected RecordSourceBase(string sourceTable,
        DataFieldsInfo fieldInfo,
        IDataContext dataContext)
    {
        FieldInfo = fieldInfo;
        DataContext = dataContext;
        Location = sourceTable;
        RecordType = typeof(TRecord);
    }

    /// <summary>
    /// True when some non-null type is TRecord or derives from it; a base type of TRecord gives
    /// false, and an empty or all-null array gives false.
    /// </summary>
    public bool IsSourceForAnyType(params Type[] types) =>
        types.Any(t => t != null && typeof(TRecord).IsAssignableFrom(t));

    public virtual TRecord CreateRecord(IDataRecord data)
    {
        TRecord record = CreateRecordInstance(data);
        PopulateRecord(record, data);
        return record;
    }

    IRecord IRecordSource.CreateRecord(IDataRecord data) => CreateRecord(data);


    public IRecordFilter GetDefaultFilter(bool includeDescendantFilters = false)
        => GetDefaultFilter(includeDescendantFilters, out var _);

    /// <summary>
    /// The base has no default filter: it returns null and an empty search-filter array.
    /// </summary>
    public virtual IRecordFilter GetDefaultFilter(bool includeDescendantFilters, out IReadOnlyArray<RecordSearchFilter> searchFilter)
    {
        searchFilter = ReadOnlyArray<RecordSearchFilter>.Empty;
        return null;
    }

    public virtual IRecordOrder GetDefaultOrder() => RecordOrder.ByPrimaryKey(this);

    public bool IsSource(IRecord @record) =>
        @record is TRecord rec;

    protected virtual TRecord CreateRecordInstance(IDataRecord data)
    {
        return DataContext.CreateRecord<TRecord>();
    }

    public DataFieldsInfo FieldInfo { get; }
    public IDataContext DataContext { get; }
    public string Location { get; }
    public Type RecordType { get; }

    private DataRecordAdapter _previousAdapter;

    /// <summary>
    /// The first call, or any change of row, serializer or the record's field set (compared with
    /// !=), creates a new adapter and keeps it in _previousAdapter; otherwise the last adapter is
    /// reused for the copy.
    /// </summary>
    protected void PopulateRecord(TRecord record, IDataRecord source)
    {
        DataRecordAdapter adapter = _previousAdapter;
        if (adapter?.Source != source
            || adapter?.Serializer != DataContext.DataSerializer
            || adapter?.Fields != record.DataFields)
        {
            adapter = new DataRecordAdapter(source, record.DataFields, DataContext.DataSerializer);
            _previousAdapter = adapter;
        }
        adapter.CopyTo(record);
    }
}


public abstract class RecordSourceBase<TRecord, TParent>
    : RecordSourceBase<TRecord>,
        IRecordSource<TRecord, TParent>
    where TRecord : class, IChildRecord
    where TParent : class, IParentRecord
{
    protected RecordSourceBase(
        IRecordSource<TParent> parentRecordSource,
        RecordSourceLocation sourceTable,
        DataFieldsInfo fieldInfo,
        IDataContext dataContext) :
        base(sourceTable, fieldInfo, dataContext)
    {
        ParentRecordSource = parentRecordSource;
    }

    /// <summary>
    /// Leaves ParentRecordSource null; subclasses can set it later through its protected setter.
    /// </summary>
    protected RecordSourceBase(
        RecordSourceLocation sourceTable,
        DataFieldsInfo fieldInfo,
        IDataContext dataContext) :
        this(null, sourceTable, fieldInfo, dataContext)
    { }

    public override TRecord CreateRecord(IDataRecord data) => base .CreateRecord(data);

    public Type ParentType { get; } = typeof(TParent);

    public IRecordSource<TParent> ParentRecordSource { get; protected set; }
}
