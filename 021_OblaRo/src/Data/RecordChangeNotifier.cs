/*
 * Collects pending record inserts, updates and deletes, then sends them as notifications when
 * Notify is called. Inserts and updates are merged per record source in concurrent dictionaries,
 * while each delete is queued as a deferred callback. Notify takes everything pending out of these
 * stores and processes inserts, then updates, then deletes. Each kind clears dirty flags or builds
 * per-parent collection changes, sends root-level messages on the app messenger, and sends change
 * messages on the data messenger to each affected parent and its ancestors. Failures are collected
 * and logged together rather than stopping the remaining notifications.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.Versioning;

using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Media;
using Log = OblaRo.Log;
using System;
using OblaRo.Models;
using OblaRo.Collections;
using static OblaRo.Collections.ItemChange;

namespace OblaRo.Data;

public class RecordChangeNotifier
{
    /// <summary>
    /// Records waiting to be announced as inserted, keyed by source; AddInserts appends to a
    /// source's existing entry instead of replacing it.
    /// </summary>
    private ConcurrentDictionary<IRecordSource, IReadOnlyArray<IRecord>> InsertsInternal { get; } = new ();
    private ConcurrentDictionary<IRecordSource, IReadOnlyArray<IRecord>> UpdatesInternal { get; } = new ();
    /// <summary>
    /// Each entry is a closure made by AddDeletes that runs NotifyRecordsDeleted with the arguments
    /// it captured.
    /// </summary>
    private IndexedList<Func<Task>> DeletesInternal { get; } = [];

    public RecordChangeNotifier(IChangeMessenger dataMessenger, IMessenger appMessenger)
    {
        AppMessenger = appMessenger;
        DataMessenger = dataMessenger;
    }

    private IMessenger AppMessenger { get; }

    private IChangeMessenger DataMessenger { get; }

    /// <summary>
    /// Counts sources with pending inserts or updates plus queued delete callbacks, not individual
    /// records, so two inserted records from one source count as 1.
    /// </summary>
    public int Count => InsertsInternal.Count + UpdatesInternal.Count + DeletesInternal.Count;

    public IReadOnlyDictionary<IRecordSource, IReadOnlyArray<IRecord>> Inserts => InsertsInternal;

    /// <summary>
    /// Flattens every source's pending inserts into one new list without removing them, so a later
    /// Notify still sends them.
    /// </summary>
    public bool TryGetInserts(out IReadOnlyList<IRecord> inserts)
    {
        inserts = [.. InsertsInternal.SelectMany(r => r.Value)];
        return inserts.Count > 0;
    }

    /// <summary>
    /// Same as TryGetInserts but for pending updates; returns false when no source has any.
    /// </summary>
    public bool TryGetUpdates(out IReadOnlyList<IRecord> updates)
    {
        updates = [.. UpdatesInternal.SelectMany(r => r.Value)];
        return updates.Count > 0;
    }

    /// <summary>
    /// Drops all pending work without sending anything.
    /// </summary>
    public void Clear()
    {
        InsertsInternal.Clear();
        UpdatesInternal.Clear();
        DeletesInternal.Clear();
    }

    public async Task Notify()
    {
        // Count is zero only when all three stores are empty, so there is nothing to take or send.
        if (Count == 0)
        {
            return;
        }

        // Take the inserts and updates
        var inserts = new Dictionary<IRecordSource, IReadOnlyArray<IRecord>>();

        // Each source is removed before its records are copied out, so records added by AddInserts
        // after this point stay for the next Notify rather than being lost or sent twice.
        foreach (var source in InsertsInternal.Keys)
        {
            if (InsertsInternal.TryRemove(source, out IReadOnlyArray<IRecord>? records))
            {
                inserts.Add(source, records);
            }
        }

        var updates = new Dictionary<IRecordSource, IReadOnlyArray<IRecord>>();

        foreach (var source in UpdatesInternal.Keys)
        {
            if (UpdatesInternal.TryRemove(source, out IReadOnlyArray<IRecord>? records))
            {
                updates.Add(source, records);
            }
        }

        // Take the deletes
        IReadOnlyArray<Func<Task>> deletes = DeletesInternal.ReadOnly;
        // Only the callbacks read into deletes are removed, so callbacks queued after that read
        // stay in the list for the next call.
        DeletesInternal.RemoveRange(deletes);

        // Run notifications
        await Task.Run(async () =>
        {
            // Allocated only on the first failure, so a run with no errors allocates nothing.
            List<Exception>? exceptions = null;

            // Inserts run before updates and deletes, and each source is awaited in turn; a
            // failure in one source is recorded and the loop moves on to the next.
            foreach (var kvp in inserts)
            {
                try
                {
                    await NotifyRecordsInserted(kvp.Key, kvp.Value);
                }
                catch (OperationCanceledException) //ignore cancellations
                {
                }
                catch (Exception e)
                {
                    (exceptions ??= []).Add(e);
                }
            }

            foreach (var kvp in updates)
            {
                try
                {
                    await NotifyRecordsUpdated(kvp.Key, kvp.Value);
                }
                catch (OperationCanceledException) //ignore cancellations
                {
                }
                catch (Exception e)
                {
                    (exceptions ??= []).Add(e);
                }
            }

            foreach (var notify in deletes)
            {
                try
                {
                    await notify();
                }
                catch (OperationCanceledException) //ignore cancellations
                {
                }
                catch (Exception e)
                {
                    (exceptions ??= []).Add(e);
                }
            }

            // With no failures there is nothing to log; otherwise one failure is logged as itself
            // and several are wrapped in one AggregateException.
            if (exceptions is null)
            {
                return;
            }

            if (exceptions is not null)
            {
                Log.Handle(exceptions.Count == 1
                    ? exceptions[0]
                    : new AggregateException([.. exceptions]), LogAspect.Data, false);
            }
        });
    }

    public void AddInserts(IRecordSource source, IReadOnlyArray<IRecord> records)
    {
        // When the source already has pending records, the new ones are concatenated after them,
        // so the order in which calls were made is kept within one source.
        InsertsInternal.AddOrUpdate(source, records, (r, v) => v.Concat(records));
    }

    public void AddUpdates(IRecordSource source, IReadOnlyArray<IRecord> records)
    {
        UpdatesInternal.AddOrUpdate(source, records, (r, v) => v.Concat(records));
    }

    public void AddDeletes(IRecordSource source, IReadOnlyDictionary<RecordKey, IReadOnlyArray<RecordKey>> deletedKeysByParent,
        IReadOnlyArray<DatabaseId> ancestorIds)
    {
        // The arguments are captured now, but nothing is sent until Notify runs the callback.
        DeletesInternal.Add(() => NotifyRecordsDeleted(source, deletedKeysByParent, ancestorIds));
    }

    private async Task NotifyRecordsInserted(IRecordSource source, IReadOnlyArray<IRecord> records)
    {
        // Sources with TrackChanges off, and empty batches, send no messages and leave dirty flags
        // as they are.
        if (records.Count == 0 || !source.TrackChanges)
        {
            return;
        }

        // Parent ids of inserted children, with parentless records dropped; used at the end to
        // notify every ancestor chain.
        IReadOnlyArray<DatabaseId> allParentKeys = records.OfType<IChildRecord>()
            .Select(c => c.Parent?.DatabaseId ?? DatabaseId.Empty)
            .Where(d => !d.IsEmpty)
            .ToReadOnly();

        // Inserts are grouped by current parent as Add changes, and this runs before ClearDirty
        // like the other dirty-flag reads.
        Dictionary<RecordKey, IRecordCollectionChanges> changes = GetChildCollectionChanges(records, ItemChangeType.Add);

        foreach (IRecord record in records)
        {
            record.ClearDirty();
        }

        // Register the records for change notifications
        DataMessenger.RegisterForChangeNotifications(records);

        // Root message sending
        bool mediaRootInserts = source.Location == RecordSourceLocation.L1Media.ToString();

        bool notebookRootInserts = source.Location == RecordSourceLocation.Notebooks.ToString()
            && records.OfType<Notebook>().Any(r => !r.HasParent);

        if (mediaRootInserts || notebookRootInserts)
        {
            // Only records without a parent are announced as root items; children are covered by
            // the collection-changed messages below.
            IReadOnlyArray<ICaseRecord> caseRecords = records
                .OfType<ICaseRecord>()
                .Where(r => !r.HasParent)
                .ToReadOnly();

            await SendRootInsertedMessages(caseRecords);
        }
        else if (source.Location == RecordSourceLocation.Highlighters.ToString())
        {
            IReadOnlyArray<Highlighter> highlighters = records
                .OfType<Highlighter>()
                .ToReadOnly();

            // No message is sent when the highlighter source's batch contains no Highlighter
            // records.
            if (highlighters.Count > 0)
            {
                await AppMessenger.SendAsync(new HighlightersInsertedMessage(highlighters));
            }
        }

        // Send collection changed
        await SendChildCollectionChangedMessages(changes);
        await SendDescendantsChangedMessages(allParentKeys);
    }

    private async Task NotifyRecordsUpdated(IRecordSource source, IReadOnlyArray<IRecord> records)
    {
        if (records.Count == 0 || !source.TrackChanges)
        {
            return;
        }

        IReadOnlyArray<DatabaseId> allParentKeys = records.OfType<IChildRecord>()
            .Select(c => c.Parent?.DatabaseId ?? DatabaseId.Empty)
            .Where(d => !d.IsEmpty)
            .ToReadOnly();

        // Without a known change type, changes are derived from each child's dirty flags, so this
        // and the two notebook queries below must run before ClearDirty resets them.
        Dictionary<RecordKey, IRecordCollectionChanges> changes = GetChildCollectionChanges(records);

        // Check for notebooks moved under root 
        IReadOnlyArray<Notebook> notebooksMovedToRoot = records
            .OfType<Notebook>()
            .Where(r => r.IsParentPrimaryKeyDirty && !r.HasParent && r.PreviousParent is not null)
            .ToReadOnly();

        // Check for notebooks moved out of root
        IReadOnlyArray<Notebook> notebooksMovedFromRoot = records
            .OfType<Notebook>()
            .Where(r => r.IsParentPrimaryKeyDirty && r.HasParent && r.PreviousParent is null)
            .ToReadOnly();

        foreach (IRecord record in records)
        {
            record.ClearDirty();
        }

        // Root listeners see a move to the root as an insert and a move out of it as a delete by
        // AutoId.
        if (notebooksMovedToRoot.Count > 0)
        {
            var msg = new RootNotebooksInsertedMessage(notebooksMovedToRoot);
            await AppMessenger.SendAsync(msg);
        }

        if (notebooksMovedFromRoot.Count > 0)
        {
            IReadOnlyArray<int> autoIds = notebooksMovedFromRoot.Select(n => n.AutoId).ToReadOnly();
            await AppMessenger.SendAsync(new RootNotebooksDeletedMessage(autoIds));
        }

        // Subscribers to the records themselves are told after the root messages and before the
        // per-parent collection messages.
        await DataMessenger.SendChangedAsync(records);

        // Send collection changed
        await SendChildCollectionChangedMessages(changes);
        await SendDescendantsChangedMessages(allParentKeys);
    }

    private async Task NotifyRecordsDeleted(IRecordSource source, IReadOnlyDictionary<RecordKey, IReadOnlyArray<RecordKey>> deletedKeysByParent,
        IReadOnlyArray<DatabaseId> ancestorIds)
    {
        // An empty map means nothing was deleted; TrackChanges off suppresses all messages,
        // including SendDeleted.
        if (deletedKeysByParent.Count == 0 || !source.TrackChanges)
        {
            return;
        }

        // Removals are grouped by parent key; root entries with an empty key are excluded there
        // and handled by the location branches below.
        Dictionary<RecordKey, IRecordCollectionChanges> changes = GetChildCollectionRemoves(deletedKeysByParent);

        if (source.Location == RecordSourceLocation.L1Media.ToString())
        {
            // Entries whose parent key is empty hold root-level deletions; their primary keys form
            // the index list sent to root listeners.
            IReadOnlyArray<int> deleteIndices = deletedKeysByParent
                .Where(k => k.Key.IsEmpty)
                .SelectMany(k => k.Value)
                // NOTE: Order by for testing only
                .Select(k => k.PrimaryKey)
                .OrderBy(i => i)
                .ToReadOnly();

            if (deleteIndices.Count > 0)
            {
                await AppMessenger.SendAsync(new RootMediaDeletedMessage(deleteIndices));
            }
        }
        else if (source.Location == RecordSourceLocation.Notebooks.ToString() && deletedKeysByParent.Any(r => r.Key.IsEmpty))
        {
            IReadOnlyArray<int> deleteIndices = deletedKeysByParent
                .Where(k => k.Key.IsEmpty)
                .SelectMany(k => k.Value)
                // NOTE: Order by for testing only
                .Select(k => k.PrimaryKey)
                .OrderBy(i => i)
                .ToReadOnly();

            if (deleteIndices.Count > 0)
            {
                await AppMessenger.SendAsync(new RootNotebooksDeletedMessage(deleteIndices));
            }
        }
        else if (source.Location == RecordSourceLocation.Highlighters.ToString())
        {
            IReadOnlyArray<int> deleteIndices = deletedKeysByParent
                .Where(k => k.Key.IsEmpty)
                .SelectMany(k => k.Value)
                // NOTE: Order by for testing only
                .Select(k => k.PrimaryKey)
                .OrderBy(i => i)
                .ToReadOnly();

            if (deleteIndices.Count > 0)
            {
                await AppMessenger.SendAsync(new HighlightersDeletedMessage(deleteIndices));
            }
        }

        await SendChildCollectionChangedMessages(changes);
        // Ancestors are passed in by the caller, because deleted records can no longer be read to
        // walk up to their parents.
        await SendDescendantsChangedMessages(ancestorIds);

        // Keys from every parent, including the root entry, are sent as deleted last, after the
        // collection messages.
        IReadOnlyArray<RecordKey> allKeys = deletedKeysByParent.Values.SelectMany(v => v).ToReadOnly();
        DataMessenger.SendDeleted(allKeys);
    }

    private async Task SendChildCollectionChangedMessages(Dictionary<RecordKey, IRecordCollectionChanges> childCollectionChanges)
    {
        foreach (var kvp in childCollectionChanges)
        {
            var changedMessage = new CaseRecordChildCollectionChangedDataMessage(kvp.Key, kvp.Value);
            // Each message is sent on the channel of the parent whose child collection changed.
            await DataMessenger.SendAsync(changedMessage, changedMessage.ParentKey);
        }
    }

    private async Task SendDescendantsChangedMessages(IEnumerable<DatabaseId> parentKeys)
    {
        // One message instance is reused for every channel.
        var msg = new CaseRecordDescendantsChangedDataMessage();

        // Need a channel for each ancestor
        foreach (DatabaseId parentKey in parentKeys.Distinct())
        {
            DatabaseId currentKey = parentKey;
            // Walks up from the parent until an empty id. For a record under B, with B under A and
            // A at the root, channels B then A receive the message.
            while (!currentKey.IsEmpty)
            {
                await DataMessenger.SendAsync(msg, currentKey.RecordKey);
                currentKey = currentKey.Parent;
            }
        }
    }

    private async Task SendRootInsertedMessages(IReadOnlyArray<ICaseRecord> records)
    {
        // Records are grouped by runtime type so that each media type gets a message on its own
        // channel.
        foreach (IGrouping<Type, ICaseRecord> group in records.GroupBy(r => r.GetType()))
        {
            // This compares for an exact match, so only records whose runtime type is Notebook are
            // sent in RootNotebooksInsertedMessage.
            if (group.Key == typeof(Notebook))
            {
                IReadOnlyArray<Notebook> notebooks = group.ToReadOnly<Notebook>();
                var msg = new RootNotebooksInsertedMessage(notebooks);
                await AppMessenger.SendAsync(msg);
            }

            // Any type implementing IL1Media is treated as media, and its media type selects the
            // channel token for the message.
            if (typeof(IL1Media).IsAssignableFrom(group.Key))
            {
                IReadOnlyArray<IL1Media> template = group.ToReadOnly<IL1Media>();
                var msg = new RootMediaInsertedMessage(template);

                MediaType mediaType = MediaRecord.GetMediaType(group.Key);
                var token = new MediaTypeChannel(mediaType);

                await AppMessenger.SendAsync(msg, token);
            }
        }
    }

    private static Dictionary<RecordKey, IRecordCollectionChanges> GetChildCollectionRemoves(IReadOnlyDictionary<RecordKey, IReadOnlyArray<RecordKey>> deletedKeysByParent)
    {
        var childCollectionChanges = new Dictionary<RecordKey, IRecordCollectionChanges>();

        foreach (var kvp in deletedKeysByParent)
        {
            // Root entries, whose key is empty, and parents with no deleted keys add no collection
            // change.
            if (!kvp.Key.IsEmpty && kvp.Value.Count > 0)
            {
                var changes = RecordCollectionChanges.CreateRemoved(kvp.Value);
                childCollectionChanges.Add(kvp.Key, changes);
            }
        }

        return childCollectionChanges;
    }

    private static Dictionary<RecordKey, IRecordCollectionChanges> GetChildCollectionChanges(IReadOnlyArray<IRecord> records,
        ItemChangeType? knownChangeType = null)
    {
        var childCollectionChanges = new Dictionary<RecordKey, IRecordCollectionChanges>();

        // Children are grouped by their current parent; records with no parent never appear in any
        // group.
        var changedGroups = records.OfType<IChildRecord>()
            .Where(c => c.Parent is not null)
            .GroupBy(c => c.Parent!.DatabaseId);

        // When the caller gives a change type, every child in a group gets that same change
        // without reading dirty flags, except ChangeIndex, which filters on IsDisplayOrderDirty.
        if (knownChangeType is not null)
        {
            switch (knownChangeType)
            {
                case ItemChangeType.Add:
                {
                    foreach (IGrouping<DatabaseId, IChildRecord> changedGroup in changedGroups)
                    {
                        var changes = RecordCollectionChanges.CreateAdded(changedGroup.ToReadOnly());
                        childCollectionChanges.Add(changedGroup.Key.RecordKey, changes);
                    }
                    break;
                }
                case ItemChangeType.Remove:
                {
                    foreach (IGrouping<DatabaseId, IChildRecord> changedGroup in changedGroups)
                    {
                        var changes = RecordCollectionChanges.CreateRemoved(changedGroup.ToReadOnly());
                        childCollectionChanges.Add(changedGroup.Key.RecordKey, changes);
                    }
                    break;
                }
                case ItemChangeType.ChangeIndex:
                {
                    foreach (IGrouping<DatabaseId, IChildRecord> changedGroup in changedGroups)
                    {
                        var indexChanges = new List<RecordCollectionChange>();
                        foreach (IChildRecord dirtyChild in changedGroup.Where(i => i.IsDisplayOrderDirty))
                        {
                            var change = new RecordCollectionIndexChange(dirtyChild,
                                previousIndex: dirtyChild.PreviousDisplayOrder - 1, currentIndex: dirtyChild.DisplayOrder);
                            indexChanges.Add(change);
                        }

                        childCollectionChanges.Add(changedGroup.Key.RecordKey,
                            new RecordCollectionChanges(indexChanges.AsReadOnlyArray()));
                    }
                    break;
                }
            }
        }
        else
        {
            // Get all the changes
            foreach (IGrouping<DatabaseId, IChildRecord> changedGroup in records.OfType<IChildRecord>()
                .Where(c => c.IsParentPrimaryKeyDirty && c.PreviousParent is not null)
                .GroupBy(c => c.PreviousParent!.DatabaseId))
            {
                var changes = RecordCollectionChanges.CreateRemoved(changedGroup.ToReadOnly());
                childCollectionChanges.Add(changedGroup.Key.RecordKey, changes);
            }

            foreach (IGrouping<DatabaseId, IChildRecord> changedGroup in changedGroups)
            {
                var indexChanges = new List<RecordCollectionChange>();
                RecordKey key = changedGroup.Key.RecordKey;

                // A changed parent is reported as an Add and takes priority over a display-order
                // change. DisplayOrder looks 1-based here; a child moved under a new parent with
                // DisplayOrder 3 is added at index 2.
                foreach (IChildRecord dirtyChild in changedGroup.Where(i => i.IsParentPrimaryKeyDirty || i.IsDisplayOrderDirty))
                {
                    if (dirtyChild.IsParentPrimaryKeyDirty)
                    {
                        indexChanges.Add(new RecordCollectionAdd(dirtyChild, currentIndex: dirtyChild.DisplayOrder - 1));
                    }
                    else if (dirtyChild.IsDisplayOrderDirty)
                    {
                        indexChanges.Add(new RecordCollectionIndexChange(dirtyChild,
                            previousIndex: dirtyChild.PreviousDisplayOrder - 1, currentIndex: dirtyChild.DisplayOrder - 1));
                    }
                }

                // If this parent already has removals, for example a child left it while another
                // arrived, its additions and index changes are appended after those removals in
                // one change set.
                if (childCollectionChanges.TryGetValue(key, out IRecordCollectionChanges? changes))
                {
                    childCollectionChanges[key] = new RecordCollectionChanges(changes.Changes.Concat(indexChanges.AsReadOnlyArray()));
                }
                else
                {
                    // A group with no dirty children still gets an entry, with an empty change
                    // list.
                    childCollectionChanges.Add(key, new RecordCollectionChanges(indexChanges.AsReadOnlyArray()));
                }
            }
        }

        return childCollectionChanges;
    }
}
