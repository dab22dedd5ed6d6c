/*
 * Wraps a record collection change set. Changes, Added, Removed and IndexChanged read through to
 * Source on every access rather than being copied.
 */
using OblaRo.Collections;

namespace OblaRo.Messaging;

public class RecordCollectionChangeDataMessage : Message
{
    public RecordCollectionChangeDataMessage(IRecordCollectionChanges changes)
    {
        Source    = changes;
    }

    public IRecordCollectionChanges Source { get; }

    public IReadOnlyArray<RecordCollectionChange> Changes      => Source.Changes;
    public IReadOnlyArray<IRecord>                Added        => Source.Added;
    public IReadOnlyArray<RecordKey>              Removed      => Source.Removed;
    public IReadOnlyArray<IRecord>                IndexChanged => Source.IndexChanged;
}
