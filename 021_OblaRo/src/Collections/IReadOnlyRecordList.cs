using OblaRo.Collections.Specialized;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// A record list seen read-only, as a tree's child list exposes its records.
/// </summary>
public interface IReadOnlyRecordList<out TRecord> : IReadOnlyObservableList<TRecord>, IRecordListBase<TRecord>
    where TRecord : class, IRecord
{
}
