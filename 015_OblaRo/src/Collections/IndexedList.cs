/*
 * Keeps a list of items as an immutable snapshot and swaps in a new snapshot on every edit, while
 * a lazily built ListIndex answers lookups such as IndexOf and IndicesOf. Each mutating method
 * takes SyncRoot through TimedLocker and creates a builder over the current items. It applies the
 * edit, then OnChanging re-sorts when a Sorter is set, updates or clears the index and publishes
 * the new ReadOnly snapshot. After the lock is released, OnChanged raises the collection-changed
 * hook. The builder's validation hooks call back into the list's virtual Can* methods, which defer
 * to the index, and CollectionChanges groups the recorded item changes into added, removed and
 * index-changed arrays.
 */
using System.Collections;
using System.ComponentModel;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Utils;

namespace OblaRo.Collections;

/// <summary>
/// A list that maintains indexing for unordered, non-unique lists
/// </summary>
/// <typeparam name="T">
/// The underlying list type
/// </typeparam>
public class IndexedList<T> : ListIndex<T>.IndexedListBase, IIndexedList<T>, IIndexedList
{
    /// <summary>
    /// Comparison the list is kept ordered by; while it is null the list keeps the order edits
    /// produce and ShiftItems is allowed.
    /// </summary>
    private Comparison<T> _sorter;

    /// <summary>
    /// Current immutable snapshot; reads go through it without taking the lock, and every edit
    /// replaces it with a new one.
    /// </summary>
    private IReadOnlyArray<T> _readOnly;

    /// <summary>
    /// Built on first access of Index, so the factory receives a fully constructed list.
    /// </summary>
    private readonly Lazy<ListIndex<T>> _index;

    /// <summary>
    /// A list that maintains indexing for unordered, non-unique lists
    /// </summary>
    public IndexedList()
        : this(EqualityComparer<T>.Default)
    {
    }

    /// <summary>
    /// A list that maintains indexing for unordered, non-unique lists
    /// </summary>
    /// <param name="indexFactory">
    /// The implementation of <see cref="ListIndex{T}"/> to use
    /// </param>
    public IndexedList(Func<IndexedList<T>, ListIndex<T>> indexFactory)
        : this(EqualityComparer<T>.Default, indexFactory)
    {
    }

    /// <summary>
    /// A list that maintains indexing for unordered, non-unique lists
    /// </summary>
    /// <param name="itemEqualityComparer">
    /// An <see cref="IEqualityComparer{T}"/> implementation for <see cref="T"/>
    /// </param>
    public IndexedList(IEqualityComparer<T> itemEqualityComparer)
        : this(itemEqualityComparer, _ => new ListIndex<T>(_))
    {
    }

    /// <summary>
    /// A list that maintains indexing for unordered, non-unique lists
    /// </summary>
    /// <param name="itemEqualityComparer">
    /// An <see cref="IEqualityComparer{T}"/> implementation for <see cref="T"/>
    /// </param>
    /// <param name="indexFactory">
    /// The implementation of <see cref="ListIndex{T}"/> to use
    /// </param>
    public IndexedList(IEqualityComparer<T> itemEqualityComparer, Func<IndexedList<T>, ListIndex<T>> indexFactory)
    {
        // The factory runs lazily, not here, because it receives this before the constructor has
        // finished; Lazy's default mode runs it once even when first accessed concurrently.
        _index = new Lazy<ListIndex<T>>(() => indexFactory(this));
        _readOnly = ReadOnlyArray<T>.Empty;
        // A null comparer falls back to default equality, so the indexer setter can always compare
        // the old and new values.
        ItemEqualityComparer = itemEqualityComparer ?? EqualityComparer<T>.Default;
    }

    #region IList

    /// <inheritdoc />
    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)ReadOnly).GetEnumerator();
    }

    /// <inheritdoc />
    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
        // Enumerates the snapshot current at this call; edits made during enumeration publish a
        // new snapshot and do not disturb this one.
        return ReadOnly.GetEnumerator();
    }

    /// <inheritdoc />
    public IReadOnlyArray<TResult> ToReadOnly<TResult>() where TResult : class
    {
        return ReadOnlyArray.ToReadOnly<TResult>(ReadOnly);
    }

    /// <inheritdoc />
    public void CopyTo(Array array, int index)
    {
        // ReSharper disable once RedundantTypeArgumentsOfMethod
        ReadOnly.CopyTo<T>(array, index);
    }

    /// <inheritdoc />
    public void CopyTo(T[] array, int index, int count)
    {
        // Copies count items, starting from the first item of the snapshot, into array beginning
        // at index.
        ReadOnlyArray.CopyTo(ReadOnly, 0, array, index, count);
    }

    /// <inheritdoc />
    public bool Contains(object value)
    {
        switch (value)
        {
            // Null can match only when T is not a value type; in that case the index is searched
            // for a null entry.
            case null:
            {
                // check for null
                if (typeof(T).IsValueType)
                {
                    return false;
                }

                // ReSharper disable once SuspiciousTypeConversion.Global
                return IndexOf((T)value) != -1;
            }

            case T tValue:
                return Contains(tValue);

            // Values of any other type are never contained.
            default:
                return false;
        }
    }

    /// <inheritdoc />
    public virtual bool Contains(T item)
    {
        return IndexOf(item) != -1;
    }

    /// <inheritdoc />
    public void CopyTo(T[] array, int index)
    {
        var readOnly = ReadOnly;
        // ReadOnly is read once so that the count and the copied items come from the same
        // snapshot.
        ReadOnlyArray.CopyTo(readOnly, 0, array, index, readOnly.Count);
    }

    /// <inheritdoc />
    public int IndexOf(object value)
    {
        switch (value)
        {
            case T tValue:
            {
                return IndexOf(tValue);
            }

            // The when-clause lets null through only for a non-value-type T; for value types null
            // falls through to -1.
            case null when !typeof(T).IsValueType:
            {
                // ReSharper disable once SuspiciousTypeConversion.Global
                return IndexOf((T)value);
            }

            default:
            {
                return -1;
            }
        }
    }

    /// <inheritdoc />
    public int IndexOf(T item)
    {
        // Lookups are answered by the index rather than by scanning the snapshot.
        return Index.IndexOf(item);
    }

    /// <inheritdoc />
    public int LastIndexOf(T item)
    {
        return Index.LastIndexOf(item);
    }

    /// <inheritdoc />
    public IReadOnlyArray<int> IndicesOf(T item)
    {
        return Index.IndicesOf(item);
    }

    /// <summary>
    /// Non-generic Add returns the position where the added items start, or -1 when nothing was
    /// added.
    /// </summary>
    int IList.Add(object item)
    {
        // if T is not enumerable, try treat value as a collection. Don't wrap collections in collection
        if (typeof(IEnumerable).IsAssignableFrom(typeof(T)) == false
            && item is IEnumerable<T> enumerable)
        {
            // Materialised once so the item count used in the return value matches what was added.
            // Example: a list of 3 receiving 2 items ends with count 5 and returns 5 - 2 = 3.
            var collection = enumerable.ToReadOnly();
            return AddRange(collection, out var count) == false ? -1 : count - collection.Count;
        }

        // add value inside a collection wrapper
        if (item is T tValue)
        {
            // count is the size after the add, so count - 1 is the last slot: adding one item to a
            // list of 4 returns 4.
            return AddRange(ReadOnlyArray.Create(tValue), out var count) == false ? -1 : count - 1;
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        // add null value for reference types
        if (item == null && !typeof(T).IsValueType)
        {
            return AddRange(ReadOnlyArray.Create((T)item), out var count) == false ? -1 : count - 1;
        }

        // Reached for non-null values of other types, and for null when T is a value type.
        throw new ArgumentException($"Value of type {item?.GetType()} is not assignable to {typeof(T)}", nameof(item));
    }

    /// <inheritdoc />
    public void Add(T item)
    {
        // The success flag is discarded, so an item the builder refuses is simply not added.
        TryAdd(item);
    }

    /// <inheritdoc />
    public bool TryAdd(T item)
    {
        return AddRange(ReadOnlyArray.Create(item));
    }

    /// <inheritdoc />
    public bool AddRange(IReadOnlyArray<T> items)
    {
        return AddRange(items, out _);
    }

    bool IIndexedList.AddRange(IReadOnlyArray items)
    {
        return AddRange(items.ToReadOnly<T>());
    }

    /// <inheritdoc />
    public bool AddRange(IReadOnlyArray<T> items, out int count)
    {
        Guard.IsNotNull(items, nameof(items));

        // An empty range changes nothing; count still reports the current size so the non-generic
        // Add computes a consistent value.
        if (items.Count == 0)
        {
            count = Count;
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        // Building the edit and publishing it through OnChanging happen under the lock, so two
        // concurrent edits cannot both start from the same snapshot.
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Appends at Count; a false result from the builder leaves the snapshot untouched and
            // reports the unchanged size.
            if (builder.InsertRange(Count, items) == false)
            {
                count = Count;
                return false;
            }

            OnChanging(builder);
            // Read after OnChanging has published the new snapshot, so it is the size including
            // the added items.
            count = Count;
        }

        // Raised outside the lock so change handlers can read or edit the list without SyncRoot
        // being held.
        OnChanged(builder);
        return true;
    }

    void IList.Insert(int index, object value)
    {
        // Accepts a T, or null when T is not a value type; anything else throws.
        if (value is T tValue)
        {
            Insert(index, tValue);
            return;
        }

        // ReSharper disable once SuspiciousTypeConversion.Global
        if (value == null && !typeof(T).IsValueType)
        {
            Insert(index, (T)value);
            return;
        }

        throw new ArgumentException($"Value of type {value?.GetType()} is not assignable to {typeof(T)}", nameof(value));
    }

    /// <inheritdoc />
    public void Insert(int index, T item)
    {
        // The result is discarded as in Add, so a refused insert is silent.
        TryInsert(index, item);
    }

    /// <inheritdoc />
    public bool TryInsert(int index, T item)
    {
        return InsertRange(index, ReadOnlyArray.Create(item));
    }

    bool IIndexedList.InsertRange(int index, IReadOnlyArray items)
    {
        return InsertRange(index, items.ToReadOnly<T>());
    }

    /// <inheritdoc />
    public bool InsertRange(int index, IReadOnlyArray<T> items)
    {
        Guard.IsNotNull(items, nameof(items));

        if (items.Count == 0)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            if (builder.InsertRange(index, items) == false)
            {
                return false;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    bool IIndexedList.SetItems(IReadOnlyArray items, CancellationToken token)
    {
        return SetItems(items.ToReadOnly<T>(), token);
    }

    /// <inheritdoc />
    public bool SetItems(T item, CancellationToken token = default)
    {
        return SetItems(ReadOnlyArray.Create(item), token);
    }

    /// <inheritdoc />
    public bool SetItems(IReadOnlyList<T> items, CancellationToken token = default)
    {
        Guard.IsNotNull(items, nameof(items));
        // Cancellation is checked before locking and again after the replacement is built, so a
        // cancelled call publishes nothing.
        token.ThrowIfCancellationRequested();

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Replaces the whole range from 0 to Count with the new items.
            if (builder.ReplaceRange(0, Count, items) == false)
            {
                return false;
            }

            token.ThrowIfCancellationRequested();
            // Setting an empty list counts as removing everything, which makes OnChanging clear
            // the index instead of updating it change by change.
            var skipSort = items.Count == 0;
            OnChanging(builder, suppressSort: false, didRemoveAll: skipSort);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public bool Sort(Comparison<T> sorter)
    {
        // While a Sorter is set, only that same delegate may sort the list; any other comparison
        // would break the order the list must keep. The Sorter setter relies on this by storing
        // the new delegate before calling Sort.
        if (IsSorted && (Delegate)sorter != Sorter)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            if (builder.Sort(sorter) == false)
            {
                return false;
            }

            // suppressSort keeps OnChanging from sorting the result a second time with Sorter.
            OnChanging(builder, suppressSort: true);
        }

        OnChanged(builder);

        return true;
    }

    IReadOnlyArray<object> IIndexedList.ShiftItems(IReadOnlyArray<int> indices, int shiftBy)
    {
        // Boxes the moved items for the non-generic interface.
        return ShiftItems(indices, shiftBy).Cast<object>().ToReadOnly();
    }

    /// <inheritdoc />
    public IReadOnlyArray<T> ShiftItems(IReadOnlyArray<int> indices, int shiftBy)
    {
        // Positions in a sorted list are fixed by Sorter, so shifting is refused and reported as
        // an empty result.
        if (indices.Count == 0 || shiftBy == 0 || IsSorted)
        {
            return ReadOnlyArray<T>.Empty;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Repeated under the lock because Sorter may have been set since the first check.
            if (shiftBy == 0 || IsSorted || builder.ShiftItems(indices, shiftBy) == false)
            {
                return ReadOnlyArray<T>.Empty;
            }

            OnChanging(builder);
        }

        OnChanged(builder);

        // Returns the item of every change the builder recorded for the shift.
        return builder.Changes.Select(c => c.Item).ToReadOnly();
    }

    /// <inheritdoc />
    public bool ReplaceFirst(T item, T replaceWith)
    {
        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // The lookup happens under the lock so the found index still refers to the snapshot
            // the builder was created from.
            var index = IndexOf(item);
            if (index == -1)
            {
                return false;
            }

            // Replaces only the first match; later duplicates stay untouched.
            if (builder.ReplaceRange(index, 1, ReadOnlyArray.Create(replaceWith)) == false)
            {
                return false;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert)
    {
        Guard.IsNotNull(insert, nameof(insert));
        // With nothing to remove and nothing to insert, the call is treated as no change.
        if (removeCount == 0 && insert.Count == 0)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            if (builder.ReplaceRange(index, removeCount, insert) == false)
            {
                return false;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public bool ReplaceRange(int index, IReadOnlyArray<T> items, bool removeItemsAfterRange = false)
    {
        Guard.IsNotNull(items, nameof(items));
        if (items.Count == 0 && removeItemsAfterRange == false)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // OverwriteRange returns the position after the last overwritten item, and a value
            // equal to index means nothing was written. Example: index 2 with 3 items on a list of
            // 10 returns 5.
            var overwriteTo = builder.OverwriteRange(index, items);
            if (overwriteTo == index && removeItemsAfterRange == false)
            {
                return false;
            }

            // With removeItemsAfterRange, everything past the overwritten block is dropped: in the
            // example above, 10 - 5 = 5 items from position 5 onward are removed, leaving 5.
            if (removeItemsAfterRange && overwriteTo < Count)
            {
                builder.RemoveRange(overwriteTo, Count - overwriteTo);
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public void Clear()
    {
        // Removes from position 0 to the end, which takes the clear-index path in OnChanging.
        RemoveRange(0);
    }

#pragma warning disable CA1859
    /// <inheritdoc />
    public int RemoveAll(Func<T, bool> predicate)
    {
        Guard.IsNotNull(predicate, nameof(predicate));
        // Delegates to the type-filtered removal with T as the filter type, so every non-null item
        // is tested against predicate.
        return this.RemoveAllOfType(predicate);
    }
#pragma warning restore CA1859

    /// <summary>
    /// Accepts a single T, or an IReadOnlyArray whose contents are converted to T and removed;
    /// other values are ignored without error.
    /// </summary>
    void IList.Remove(object value)
    {
        if (value is T tValue)
        {
            Remove(tValue);
            return;
        }

        if (value is IReadOnlyArray collection)
        {
            RemoveRange(collection.ToReadOnly<T>());
        }
    }

    /// <inheritdoc />
    public void RemoveAt(int index)
    {
        RemoveRange(index, 1);
    }

    int IIndexedList.RemoveRange(IReadOnlyArray items)
    {
        return RemoveRange(items.ToReadOnly<T>());
    }

    /// <inheritdoc />
    public int RemoveRange(int startIndex)
    {
        // Exits early, before locking, when the list is already empty.
        var count = Count;
        if (count == 0)
        {
            return 0;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            // Recomputed under the lock from the current Count: with 5 items and startIndex 2, 3
            // items are removed and 3 is returned.
            count = Count - startIndex;
            if (count == 0)
            {
                return 0;
            }

            builder = CreateBuilder();
            if (builder.RemoveRange(startIndex, count) == false)
            {
                return 0;
            }

            // Starting at 0 means the list ends empty, so the index is cleared rather than
            // updated.
            var didRemoveAll = startIndex == 0;
            OnChanging(builder, didRemoveAll: didRemoveAll);
        }

        OnChanged(builder);
        return count;
    }

    /// <inheritdoc />
    public int RemoveRange(int startIndex, int count)
    {
        if (count == 0 || Count == 0)
        {
            return 0;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            if (builder.RemoveRange(startIndex, count) == false)
            {
                return 0;
            }

            // Only a range covering the whole list counts as removing all; Count here is still the
            // size before removal, because ReadOnly is replaced inside OnChanging.
            var didRemoveAll = startIndex == 0 && count == Count;
            OnChanging(builder, didRemoveAll: didRemoveAll);
        }

        OnChanged(builder);
        // Returns the requested count, not a count taken from the builder.
        return count;
    }

    /// <inheritdoc />
    public int RemoveRange(IReadOnlyArray<T> items)
    {
        Guard.IsNotNull(items, nameof(items));
        if (items.Count == 0 || Count == 0)
        {
            return 0;
        }

        ReadOnlyArrayBuilder<T> builder;
        CollectionChanges<T> changes;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();

            // Collects every position of every requested item, so each duplicate in the list is
            // removed.
            var indices = new List<int>();
            foreach (var item in items)
            {
                indices.AddRange(IndicesOf(item));
            }

            if (indices.Count == 0 || builder.RemoveIndices(indices.ToReadOnly()) == false)
            {
                return 0;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        // Counts the removals the builder recorded rather than the number of requested items.
        builder.ToReadOnly(out changes);
        return changes.Removed.Count;
    }

    /// <inheritdoc />
    public bool RemoveLast(T item)
    {
        if (Count == 0)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Searching from the end removes only the last occurrence.
            var index = LastIndexOf(item);
            if (index < 0 || builder.RemoveRange(index, 1) == false)
            {
                return false;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public bool Remove(T item)
    {
        if (Count == 0)
        {
            return false;
        }

        ReadOnlyArrayBuilder<T> builder;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Removes only the first occurrence, as found by the index.
            var index = IndexOf(item);
            if (index < 0 || builder.RemoveRange(index, 1) == false)
            {
                return false;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        return true;
    }

    /// <inheritdoc />
    public int RemoveAll(T item)
    {
        if (Count == 0)
        {
            return 0;
        }

        ReadOnlyArrayBuilder<T> builder;
        CollectionChanges<T> changes;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Every position of item, as reported by the index.
            var indices = IndicesOf(item);
            if (indices.Count == 0 || builder.RemoveIndices(indices.ToReadOnly()) == false)
            {
                return 0;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        builder.ToReadOnly(out changes);
        return changes.Removed.Count;
    }

    /// <inheritdoc />
    public int RemoveAllOfType<TRemove>(Func<TRemove, bool>? predicate = null) where TRemove : T
    {
        if (Count == 0)
        {
            return 0;
        }

        ReadOnlyArrayBuilder<T> builder;
        CollectionChanges<T> changes;
        using (TimedLocker.Lock(SyncRoot))
        {
            builder = CreateBuilder();
            // Without a predicate, every item that is a TRemove is removed.
            predicate ??= _ => true;

            var indices = new List<int>();
            var i = 0;
            // Walks the builder before any edit, so i matches positions in the current snapshot;
            // items that are not a TRemove, null included, are skipped.
            foreach (var item in builder)
            {
                if (item is TRemove converted && predicate(converted))
                {
                    indices.Add(i);
                }
                i++;
            }

            if (indices.Count == 0 || builder.RemoveIndices(indices.ToReadOnly()) == false)
            {
                return 0;
            }

            OnChanging(builder);
        }

        OnChanged(builder);
        builder.ToReadOnly(out changes);

        return changes.Removed.Count;
    }

    #endregion

    #region validation

    /// <summary>
    /// Determines whether two items are considered the same by the index
    /// </summary>
    protected bool ItemsMatch(T x, T y)
    {
        // Matching is defined by the index, not by ItemEqualityComparer; the builder reaches this
        // through ReadOnlyArrayBuilderInternal.
        return Index.ItemsMatch(x, y);
    }

    /// <summary>
    /// Determines whether an item may be set at the given index
    /// </summary>
    protected virtual bool CanSetItem(T item, int index)
    {
        // Virtual so derived lists can add rules; both the indexer setter and the builder call it.
        return Index.CanSetAt(index, item);
    }

    /// <summary>
    /// Determines whether an item may be inserted at the given index
    /// </summary>
    protected virtual bool CanInsertItem(T item, int index)
    {
        return Index.CanInsertAt(index, item);
    }

    /// <summary>
    /// Gets the items that may be inserted at the given index
    /// </summary>
    protected virtual IReadOnlyArray<T> GetInsertableItems(IReadOnlyList<T> items, int index, IReadOnlyList<T> allItems)
    {
        // allItems is the builder's in-progress content, as passed by
        // ReadOnlyArrayBuilderInternal.
        return Index.GetInsertableItems(items, index, allItems);
    }

    #endregion

    #region events

    /// <inheritdoc />
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        // When items raise notifications themselves, suspending the list also opens a suspension
        // scope on each item of the current snapshot; these scopes are created as the returned
        // sequence is enumerated.
        if (typeof(INotify).IsAssignableFrom(typeof(T)))
        {
            return base.PropagateSuspension()
                .Concat(ReadOnly.OfType<INotify>()
                    .Select(v => v.BeginNotifySuspensionScope(true)));
        }

        return base.PropagateSuspension();
    }

    /// <inheritdoc />
    protected virtual void OnBeginChanging(ICollectionBuilder<T> items) { }

    /// <inheritdoc />
    protected virtual void OnEndChanging(ICollectionChanges<T> items) { }

    /// <inheritdoc />
    protected virtual void OnCollectionChanged(ICollectionChanges<T> changes) { }

    #endregion


    #region helpers

    /// <summary>
    /// Runs under the lock with the builder holding the edited items. It calls OnBeginChanging,
    /// sorts if needed, updates the index, publishes ReadOnly and then calls OnEndChanging.
    /// </summary>
    private void OnChanging(ReadOnlyArrayBuilder<T> builder, bool suppressSort = false, bool didRemoveAll = false)
    {
        OnBeginChanging(builder);

        var sorter = Sorter;
        // All is true for an empty change list, so a builder with no changes and a removal-only
        // edit both skip sorting; removing items cannot break an existing order.
        var didRemoveAllViaRemove = builder.Changes.All(c => c.Change is ItemChange.ItemChangeType.Remove);
        suppressSort = suppressSort
            | builder.Changes.Count == 0
            | didRemoveAllViaRemove;
        if (sorter != null && suppressSort == false)
        {
            builder.Sort(sorter);
        }

        // A full clear resets the index in one step; otherwise only the recorded changes are
        // applied to it.
        if (didRemoveAll)
        {
            ClearIndex();
        }
        else
        {
            UpdateIndex(builder.Changes);
        }

        // Publishing the snapshot changes Count, so callers reading Count after OnChanging see the
        // new size.
        ReadOnly = builder.ToReadOnly(out var changes);
        OnEndChanging(changes);
    }

    private void OnChanged(ReadOnlyArrayBuilder<T> builder)
    {
        // Takes the change set from the same builder after the lock is released and hands it to
        // OnCollectionChanged.
        builder.ToReadOnly(out var changes);
        OnCollectionChanged(changes);
    }

    private ReadOnlyArrayBuilder<T> CreateBuilder()
    {
        // The internal builder routes its validation hooks back to this list.
        return new ReadOnlyArrayBuilderInternal<T>(this);
    }

    #endregion


    #region properties

    /// <inheritdoc />
    public object SyncRoot => SyncLock;

    /// <inheritdoc />
    public int Count => ReadOnly.Count;

    /// <inheritdoc />
    public bool IsSynchronized => false;

    /// <inheritdoc />
    public bool IsEmpty => Count == 0;

    /// <inheritdoc />
    public bool IsReadOnly => false;

    /// <inheritdoc />
    public bool IsFixedSize => false;

    /// <inheritdoc cref="IIndexedList{T}"/>
    public IEqualityComparer<T> ItemEqualityComparer { get; }

    /// <summary>
    /// A function that describes the list is sorted. If not null, the list must be sorted by the function.
    /// </summary>
    public Comparison<T>? Sorter
    {
        get => _sorter;
        set
        {
            // SetProperty returns false when the value is unchanged, and then no sort or
            // notification happens.
            if (Notifier.SetProperty(ref _sorter, value, out _, true, nameof(Sorter)) == false)
            {
                return;
            }

            // The delegate is stored first and the list sorted second, because Sort accepts only
            // the current Sorter; setting null leaves the items in their current order.
            if (value != null)
            {
                Sort(value);
            }

            OnPropertyChanged(nameof(IsSorted));
            OnPropertyChanged(nameof(Sorter));
        }
    }

    object? IList.this[int index]
    {
        get => this[index];
        set
        {
            // Values that are not a T, null included, are ignored without an error.
            if (value is T tValue)
            {
                this[index] = tValue;
            }
        }
    }

    /// <inheritdoc />
    public T this[int index]
    {
        get
        {
            var coll = ReadOnly;
            // Indices outside 0 to Count - 1 throw IndexOutOfRangeException rather than
            // ArgumentOutOfRangeException.
            if (!index.IsBetween(0, coll.Count - 1))
            {
                throw new IndexOutOfRangeException();
            }

            return coll[index];
        }
        set
        {
            var readOnly = ReadOnly;
            if (!index.IsBetween(0, readOnly.Count - 1))
            {
                throw new IndexOutOfRangeException();
            }

            var existingValue = readOnly[index];
            // Setting an equal value is a no-op and raises no change.
            if (ItemEqualityComparer.Equals(existingValue, value))
            {
                return;
            }

            // Checked before locking so refused values skip the lock, and checked again under the
            // lock, where the list may have changed.
            if (CanSetItem(value, index) == false)
            {
                return;
            }

            ReadOnlyArrayBuilder<T> builder;
            using (TimedLocker.Lock(SyncRoot))
            {
                // The range is checked again because another thread may have shrunk the list
                // between the unlocked check and acquiring the lock.
                if (!index.IsBetween(0, Count - 1))
                {
                    throw new IndexOutOfRangeException();
                }

                builder = CreateBuilder();
                if (CanSetItem(value, index) == false)
                {
                    return;
                }

                builder[index] = value;
                OnChanging(builder);
            }

            OnChanged(builder);
        }
    }

    /// <inheritdoc cref="OblaRo.Collections.IIndexedList.Index"/>
    public override ListIndex<T> Index => _index.Value;

    /// <inheritdoc cref="OblaRo.Collections.IIndexedList.IsSorted"/>
    public bool IsSorted => Sorter != null;

    /// <summary>
    /// A read-only representation of items in the collection
    /// </summary>
    public IReadOnlyArray<T> ReadOnly
    {
        get => _readOnly;
        private set => Notifier.SetProperty(ref _readOnly, value);
    }

    /// <inheritdoc />
    IReadOnlyArray IHasReadOnly.ReadOnly => ReadOnly;

    #endregion

    /// <summary>
    /// Builder whose item matching, set and insert checks and sorted state come from the owning
    /// list, so overrides in a derived list also govern builder edits.
    /// </summary>
    private class ReadOnlyArrayBuilderInternal<TBuilder>(IndexedList<TBuilder> source)
        : ReadOnlyArrayBuilder<TBuilder>(source)
    {
        protected override bool ItemsMatch(TBuilder x, TBuilder y)
        {
            return source.ItemsMatch(x, y);
        }

        protected override bool CanSetItem(TBuilder item, int index)
        {
            return source.CanSetItem(item, index);
        }

        protected override bool CanInsertItem(TBuilder item, int index)
        {
            return source.CanInsertItem(item, index);
        }

        protected override IReadOnlyArray<TBuilder> GetInsertableItems(
            IReadOnlyList<TBuilder> items,
            int index)
        {
            // Passes the builder itself as allItems, so the check sees the items as edited so far.
            return source.GetInsertableItems(items, index, this);
        }

        public override bool IsSorted => source.IsSorted;
    }
}

/// <summary>
/// A readonly array of items after some collection change occurs
/// </summary>
/// <typeparam name="T">
/// The item type
/// </typeparam>
public class CollectionChanges<T> : CollectionChanges, ICollectionChanges<T>, IEnumerable<ItemChange<T>>
{
    /// <inheritdoc />
    public CollectionChanges()
    {
        // An empty change set: all four arrays are empty and not null.
        base.Changes = ReadOnlyArray<ItemChange<T>>.Empty;
        base.Added = ReadOnlyArray<T>.Empty;
        base.Removed = ReadOnlyArray<T>.Empty;
        base.IndexChanged = ReadOnlyArray<T>.Empty;
    }

    /// <inheritdoc />
    public CollectionChanges(IReadOnlyCollection<ItemChange<T>> changes)
    {
        var added = new List<T>();
        var removed = new List<T>();
        var indexChanged = new List<T>();

        // Redundant changes are dropped first, so Changes and the three grouped arrays describe
        // the same arranged sequence.
        var arranged = RemoveRedundancies(changes);
        foreach (var item in arranged)
        {
            switch (item.Change)
            {
                case ItemChange.ItemChangeType.Remove:
                {
                    removed.Add(item.Item);
                    break;
                }

                case ItemChange.ItemChangeType.Add:
                {
                    added.Add(item.Item);
                    break;
                }

                case ItemChange.ItemChangeType.ChangeIndex:
                {
                    indexChanged.Add(item.Item);
                    break;
                }

                default:
                {
                    // Any change type other than Remove, Add or ChangeIndex is rejected.
                    throw new ArgumentOutOfRangeException();
                }
            }
        }

        base.Changes = arranged.ToReadOnly();
        // Each group lists its items in the order their changes appear in Changes.
        base.Added = new ReadOnlyArray<T>(added, true);
        base.Removed = new ReadOnlyArray<T>(removed, true);
        base.IndexChanged = new ReadOnlyArray<T>(indexChanged, true);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return Changes.GetEnumerator();
    }

    /// <summary>
    /// All three enumerators yield the same arranged changes.
    /// </summary>
    IEnumerator<ItemChange> IEnumerable<ItemChange>.GetEnumerator()
    {
        return Changes.GetEnumerator();
    }

    /// <inheritdoc />
    public IEnumerator<ItemChange<T>> GetEnumerator()
    {
        return Changes.GetEnumerator();
    }

    /// <inheritdoc />
    public new IReadOnlyArray<ItemChange<T>> Changes => (IReadOnlyArray<ItemChange<T>>)base.Changes;

    /// <inheritdoc />
    public new IReadOnlyArray<T> Added => (IReadOnlyArray<T>)base.Added;

    /// <inheritdoc />
    public new IReadOnlyArray<T> Removed => (IReadOnlyArray<T>)base.Removed;

    /// <inheritdoc />
    public new IReadOnlyArray<T> IndexChanged => (IReadOnlyArray<T>)base.IndexChanged;
}
