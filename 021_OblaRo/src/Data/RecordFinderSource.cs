using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Supplies the records of one type that a media finder searches.
/// </summary>
public delegate Task<IReadOnlyArray<TRecord>> RecordFinderSource<TRecord>(IRecordRange? range = null)
    where TRecord : class, IRecord;
