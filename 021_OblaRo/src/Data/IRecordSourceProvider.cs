namespace OblaRo.Data;

using OblaRo.Media;
using OblaRo.Models;
using System;
using System.Diagnostics.Contracts;

/// <summary>
/// Every lookup is marked pure, so resolving a source should not change the provider.
/// </summary>
public interface IRecordSourceProvider
{
    /// <summary>
    /// Gets a record source that supplies records of the specified type.
    /// </summary>
    [Pure] IRecordSource<TRecord> GetSource<TRecord>()
        where TRecord : class, IRecord;

    /// <summary>
    /// Gets the source of the specified record type.
    /// </summary>
    /// <param name="type">The type of the record to query.</param>
    [Pure] IRecordSource GetSource(Type type);

    /// <summary>
    /// Gets the source of a specified location.
    /// </summary>
    /// <param name="location">The location of the record source.</param>
    [Pure] IRecordSource GetSource(RecordSourceLocation location);

    /// <summary>
    /// Finds the source that holds media of the given type.
    /// </summary>
    [Pure] IRecordSource GetSource(MediaType mediaType);

    [Pure] IRecordSource GetSource(IRecord record);

    [Pure] IChildSource GetChildSource(IRecordSource source);

    [Pure] IChildSource GetChildSource(IParentRecord parent);

    /// <summary>
    /// Also returns the filter that selects the given parent's children.
    /// </summary>
    [Pure] IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter);

    /// <summary>
    /// The reverse of GetChildSource: goes from a child record up to its parent's source.
    /// </summary>
    [Pure] IRecordSource GetParentSource(IChildRecord child);
}
