using OblaRo.Models;
using System.Linq;

namespace OblaRo.Collections;

/// <summary>
/// Manages a collection of <see cref="RecordCollectionChange"/>s that represent changes made to a <see cref="IRecordCollection"/>.
/// </summary>
public class RecordCollectionChanges : CollectionChanges, IRecordCollectionChanges, IEnumerable<RecordCollectionChange>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionChanges"/> class that contains the specified
    /// <paramref name="changes"/>.
    /// </summary>
    /// <param name="changes">
    /// A collection of the changes made to a <see cref="IRecordCollection"/>.
    /// </param>
    public RecordCollectionChanges(IReadOnlyCollection<RecordCollectionChange> changes)
    {
        // Each change is sorted into exactly one of these lists by its type, so every change
        // appears once in Changes and once in one of Added, Removed or IndexChanged.
        var added = new List<IRecord>();
        var removed = new List<RecordKey>();
        var indexChanges = new List<IRecord>();

        // Redundant changes are dropped first, so Changes and the three typed lists below are all
        // built from the same reduced set.
        changes = RemoveRedundancies(changes);

        foreach (var change in changes)
        {
            switch (change.Change)
            {
                // A remove carries only a RecordKey, while adds and index changes carry the
                // IRecord itself, because RecordCollectionRemove stores the key alone.
                case ItemChange.ItemChangeType.Remove when change.Item is RecordKey recordKey:
                    removed.Add(recordKey);
                    break;
                case ItemChange.ItemChangeType.Add when change.Item is IRecord addedRecord:
                    added.Add(addedRecord);
                    break;
                case ItemChange.ItemChangeType.ChangeIndex when change.Item is IRecord indexedRecord:
                    indexChanges.Add(indexedRecord);
                    break;
                // Any other change type, or a change whose item has the wrong type for its kind,
                // throws. Callers must pass only these three shapes.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        // The base properties are typed loosely. The casts in the `new` properties below rely on
        // these exact assignments.
        base.Changes = ReadOnlyArray.ToReadOnly(changes);
        base.Added = added.AsReadOnlyArray();
        base.Removed = removed.AsReadOnlyArray();
        base.IndexChanged = indexChanges.AsReadOnlyArray();
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RecordCollectionChanges"/> class that contains zero changes.
    /// </summary>
    public RecordCollectionChanges()
    {
        // The empty form uses empty arrays, never null, so callers can enumerate without checks.
        base.Changes = ReadOnlyArray<RecordCollectionChange>.Empty;
        base.Added = ReadOnlyArray<IRecord>.Empty;
        base.Removed = ReadOnlyArray<RecordKey>.Empty;
        base.IndexChanged = ReadOnlyArray<IRecord>.Empty;
    }

    /// <summary>
    /// Returns an enumerator that iterates through each change in this collection.
    /// </summary>
    /// <returns>
    /// An enumerator to iterate over this collection.
    /// </returns>
    public IEnumerator<RecordCollectionChange> GetEnumerator() => Changes.GetEnumerator();

    /// <summary>
    /// Both interface enumerators forward to Changes, so every way of iterating yields the same
    /// sequence.
    /// </summary>
    IEnumerator<RecordCollectionChange> IEnumerable<RecordCollectionChange>.GetEnumerator() => Changes.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Changes.GetEnumerator();

    /// <summary>
    /// Creates a new <see cref="RecordCollectionChanges"/> object that contains the specified <paramref name="added"/>
    /// and <paramref name="removed"/> records.
    /// </summary>
    /// <param name="added">
    /// A collection representing the added items.
    /// </param>
    /// <param name="removed">
    /// A collection representing the removed items.
    /// </param>
    /// <returns>
    /// A new <see cref="RecordCollectionChanges"/> object.
    /// </returns>
    public static RecordCollectionChanges Create(IReadOnlyArray<IRecord> added, IReadOnlyArray<IRecord> removed)
    {
        var changes = new List<RecordCollectionChange>(added.Count + removed.Count);
        // Indexes here are positions within the passed arrays, not positions in a collection. For
        // added [a, b] and removed [c], a has index 0, b has 1, and c has previous index 0.
        changes.AddRange(added.Select((n, i) => new RecordCollectionAdd(n, i)));
        changes.AddRange(removed.Select((n, i) => new RecordCollectionRemove(n, i)));

        return new RecordCollectionChanges(changes);
    }

    /// <summary>
    /// Creates a new <see cref="RecordCollectionChanges"/> object that contains the specified <paramref name="added"/>
    /// records as changes.
    /// </summary>
    /// <param name="added">
    /// A collection representing the added items.
    /// </param>
    /// <returns>
    /// A new <see cref="RecordCollectionChanges"/> object.
    /// </returns>
    public static RecordCollectionChanges CreateAdded(IReadOnlyArray<IRecord> added)
    {
        var changes = new List<RecordCollectionChange>(added.Count);
        changes.AddRange(added.Select((n, i) => new RecordCollectionAdd(n, i)));

        return new RecordCollectionChanges(changes);
    }

    /// <summary>
    /// Creates a new <see cref="RecordCollectionChanges"/> object that contains the specified <paramref name="removed"/>
    /// records as changes.
    /// </summary>
    /// <param name="removed">
    /// A collection representing the removed items.
    /// </param>
    /// <returns>
    /// A new <see cref="RecordCollectionChanges"/> object.
    /// </returns>
    public static RecordCollectionChanges CreateRemoved(IReadOnlyArray<IRecord> removed) =>
        CreateRemoved(removed.SelectToReadOnly(r => r.RecordKey));

    /// <summary>
    /// Creates a new <see cref="RecordCollectionChanges"/> object that contains the specified <paramref name="removed"/>
    /// records as changes.
    /// </summary>
    /// <param name="removed">
    /// A collection representing the record keys of the items that were removed.
    /// </param>
    /// <returns>
    /// A new <see cref="RecordCollectionChanges"/> object.
    /// </returns>
    public static RecordCollectionChanges CreateRemoved(IReadOnlyArray<RecordKey> removed)
    {
        var changes = new List<RecordCollectionChange>(removed.Count);
        changes.AddRange(removed.Select((n, i) => new RecordCollectionRemove(n, i)));

        return new RecordCollectionChanges(changes);
    }

    /// <summary>
    /// Gets a collection containing the changes that were made to the record collection.
    /// </summary>
    /// <value>
    /// A <see cref="IReadOnlyArray{T}"/> containing the changes that were made to the record collection.
    /// </value>
    public new IReadOnlyArray<RecordCollectionChange> Changes
    {
        // This cast holds only because every constructor assigns an IReadOnlyArray of
        // RecordCollectionChange. Any other value set on base.Changes would make this getter throw
        // InvalidCastException.
        get => (IReadOnlyArray<RecordCollectionChange>)base.Changes;
    }

    /// <summary>
    /// Gets a collection containing the records that were added.
    /// </summary>
    /// <value>
    /// A <see cref="IReadOnlyArray{T}"/> containing the records that were added.
    /// </value>
    public new IReadOnlyArray<IRecord> Added
    {
        get => (IReadOnlyArray<IRecord>)base.Added;
    }

    /// <summary>
    /// Gets a collection containing the keys of the records that were removed.
    /// </summary>
    /// <value>
    /// A <see cref="IReadOnlyArray{T}"/> containing the keys of the records that were removed.
    /// </value>
    public new IReadOnlyArray<RecordKey> Removed
    {
        get => (IReadOnlyArray<RecordKey>)base.Removed;
    }

    /// <summary>
    ///Gets a collection containing the records that were moved or changed index.
    /// </summary>
    public new IReadOnlyArray<IRecord> IndexChanged
    {
        get => (IReadOnlyArray<IRecord>)base.IndexChanged;
    }

    /// <summary>
    /// Forwards to the base value unchanged.
    /// </summary>
    bool IRecordCollectionChanges.HasIndexChangesOnly => base.HasIndexChangesOnly;
}
