using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>Common interface for list containers of Record objects.</summary>
public interface IRecordListBase<out TRecord> : IFindMedia
    where TRecord : class, IRecord
{
    /// <summary>Returns the record with the given primary key.</summary>
    /// <returns>An object in the list, or <c>null</c> if a record was not found.</returns>
    TRecord? FindByPrimaryKey(int key);

    /// <summary>Returns a clone of the record with the given primary key.</summary>
    /// <returns>A clone of the record in the list, or <c>null</c> if a record was not found.</returns>
    TResult? FindByPrimaryKey<TResult>(int key) where TResult : class, IRecord;

    /// <summary>Returns a list of objects in the collection matching the filter criteria.</summary>
    /// <param name="removeUnmatched">
    /// When <c>true</c>, removes records from the collection that do not match the filter.
    /// </param>
    IReadOnlyList<TRecord> Find(IRecordFilter filter, bool removeUnmatched = false);

    /// <summary>Returns records in the collection within the given range.</summary>
    Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null) where TResult : class, IRecord;

    /// <summary>Returns a list of records with the given primary keys.</summary>
    IReadOnlyList<TRecord> FindByPrimaryKey(IReadOnlyArray<int> keys);
}
