/*
 * Declares contracts for renumbering child record lists and for reporting record collection
 * changes.
 */
using System.Collections.Immutable;

namespace OblaRo.Collections;

public interface IChildRecordListBase
{
    IReadOnlyArray<Models.IChildRecord> ReassignDisplayOrder();
}

public interface IRecordCollectionChanges : ICollectionChanges
{
    bool HasIndexChangesOnly { get; }
    IReadOnlyArray<RecordCollectionChange> Changes { get; }
    IReadOnlyArray<Models.IRecord> Added { get; }
    /// <summary>
    /// Removed entries are identified by key, not by record object.
    /// </summary>
    IReadOnlyArray<Models.RecordKey> Removed { get; }
    IReadOnlyArray<Models.IRecord> IndexChanged { get; }
}
