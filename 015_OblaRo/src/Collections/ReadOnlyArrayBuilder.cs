/*
 * Builds a list while recording each edit as ItemChange entries (add, remove, index change), then
 * freezes into a read-only array plus the collected changes. State alternates between a mutable
 * form (_items, _changes) and a frozen form (_readOnlyItems, _readOnlyChanges). ToReadOnly moves
 * the mutable lists into the frozen form. The next write through Items or Changes copies them
 * back, and InvalidateReadOnly drops the frozen copies, so changes keep accumulating across
 * freezes. Reads go through ItemsReader and never unfreeze. The single-item edits route through
 * ReplaceRange, while the bulk edits record their own changes; virtual hooks let subclasses veto
 * sets and inserts or filter inserted items.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using System.Collections;

namespace OblaRo.Collections;

public class ReadOnlyArrayBuilder<T> : ICollectionBuilder<T>, IReadOnlyList<T>
{
    private List<T>? _items;
    private List<ItemChange<T>>? _changes;

    private IReadOnlyArray<T>? _readOnlyItems;
    private CollectionChanges<T>? _readOnlyChanges;

    public ReadOnlyArrayBuilder() : this(null, null)
    { }

    public ReadOnlyArrayBuilder(ICollection<T>? items) : this(items, null)
    { }

    public ReadOnlyArrayBuilder(ICollection<T>? items, IIndexedList? owner)
    {
        // Copies the given items, so later edits never touch the caller's collection.
        _items = items != null ? new(items) : [];
        Owner = owner;
    }

    /// <summary>
    /// Applies the collected changes to the original collection and returns a readonly array on the results.
    /// </summary>
    /// <param name="changes">A collection of changes that occurred.</param>
    /// <returns>A readonly array on the resulting collection.</returns>
    public IReadOnlyArray<T> ToReadOnly(out CollectionChanges<T> changes)
    {
        // A second call with no edit in between returns the same frozen objects.
        var items = _readOnlyItems;
        var newChanges = _readOnlyChanges;

        if (items != null && newChanges != null )
        {
            changes = newChanges;
            return items;
        }

        var mutable = _items;
        var allChanges = _changes;

        // Clearing the mutable fields makes the frozen pair the sole source until the next edit
        // copies it back.
        _items = null;
        _changes = null;

        _readOnlyItems = mutable?.AsReadOnlyArray() ?? ReadOnlyArray<T>.Empty;
        _readOnlyChanges = allChanges != null ? new(allChanges) : new();
        changes = _readOnlyChanges;

        return _readOnlyItems;
    }

    #region ICollection

    public IEnumerator<T> GetEnumerator()
    {
        return ItemsReader.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public bool Contains(T item)
    {
        return ItemsReader.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        ItemsReader.CopyTo(array, arrayIndex);
    }

    public void CopyTo(Array array, int index)
    {
        // Arrays not typed as T[] are left untouched.
        if (array is T[] typedArray)
        {
            CopyTo(typedArray, index);
        }
    }

    public void Add(T item)
    {
        InsertRange(Count, item.AsReadOnlyArrayOf());
    }

    public void Clear()
    {
        // With items present this takes ReplaceRange's full-clear path; on an empty list it
        // returns at the first check.
        RemoveRange(0, Count);
    }

    public bool Remove(T item)
    {
        var index = IndexOf(item);

        if (index < 0)
        {
            return false;
        }

        RemoveAt(index);

        return true;
    }

    public int IndexOf(T item)
    {
        return ItemsReader.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
        InsertRange(index, item.AsReadOnlyArrayOf());
    }

    public void RemoveAt(int index)
    {
        RemoveRange(index, 1);
    }
    #endregion

    #region Manipulation

    /// <summary>
    /// Inserts a collection of items into the list at the specified index.
    /// </summary>
    /// <param name="index">The index in the list to insert the new items.</param>
    /// <param name="items">The collection of items to insert.</param>
    /// <returns><c>true</c> if the items were inserted; otherwise, <c>false</c>.</returns>
    public bool InsertRange(int index, IReadOnlyArray<T> items)
    {
        return ReplaceRange(index, 0, items);
    }

    /// <summary>
    /// Removes a range of items from the list.
    /// </summary>
    /// <param name="index">The index at which the items will be removed.</param>
    /// <param name="removeCount">The number of items to remove at index.</param>
    /// <returns><c>true</c> if the items were removed; otherwise, <c>false</c>.</returns>
    public bool RemoveRange(int index, int removeCount)
    {
        return ReplaceRange(index, removeCount, ReadOnlyArray<T>.Empty);
    }

    /// <summary>
    /// Replaces a range of items in the list.
    /// </summary>
    /// <param name="index">The index at which items will be removed if any, and at which the new items will be inserted upon completion.</param>
    /// <param name="removeCount">The number of items to remove at index.</param>
    /// <param name="insert">The new items collection to insert at index after any desired removal.</param>
    /// <returns><c>true</c> if any changes occurred; otherwise, <c>false</c>.</returns>
    public bool ReplaceRange(int index, int removeCount, IReadOnlyList<T> insert)
    {
        // Returns before the bounds checks, so an out-of-range index is accepted when nothing
        // would change.
        if (removeCount == 0 && insert.Count == 0)
        {
            return false;
        }

        Guard.IsBetween(0, Count, index, nameof(index));

        var endIndex = index + removeCount;

        Guard.IsBetween(0, Count, endIndex, nameof(endIndex));

        // A one-for-one replacement is skipped when ItemsMatch says the items are equal.
        if (removeCount == insert.Count && removeCount == 1 && ItemsMatch(insert[0], Items[index]))
        {
            return false;
        }

        if (removeCount == insert.Count && Items.SequenceEqual(insert))
        {
            return false;
        }

        // Full clear: each item gets a Remove at its old index, e.g. [a,b] records Remove(a,0),
        // Remove(b,1).
        if (index == 0 && removeCount == Count && insert.Count == 0)
        {
            Changes.AddRange(Items.Select((r, i) => ItemChange.Remove(r, i)));
            Items.Clear();

            InvalidateReadOnly();

            return true;
        }

        if ((Count == 0 && index == 0 && removeCount == 0 && insert.Count > 0))
        {
            // GetInsertableItems may filter every item out, which leaves the empty list unchanged.
            var plan = GetInsertableItems(insert, index);

            if (plan.Count == 0)
            {
                return false;
            }

            Items.AddRange(plan);

            foreach (var item in plan)
            {
                Changes.Add(ItemChange.Add(item, index));
                index += 1;
            }

            InvalidateReadOnly();

            return true;
        }

        int startEndDifference;

        // Remove
        if (removeCount > 0)
        {
            // Removals are recorded with their indices before the removal.
            startEndDifference = index;

            foreach (var item in Items.Skip(index).Take(removeCount))
            {
                Changes.Add(ItemChange.Remove(item, startEndDifference));
                startEndDifference += 1;
            }

            Items.RemoveRange(index, removeCount);
        }

        // Insert
        Guard.IsBetween(0, Items.Count, index, nameof(index));

        // Only the items the hook returns are inserted and recorded, possibly fewer than
        // requested.
        var insertableItems = GetInsertableItems(insert, index);
        var insertCount = insertableItems.Count;

        if (insertCount > 0)
        {
            Guard.IsBetween(0, insert.Count, insertCount, nameof(insertCount));

            Items.InsertRange(index, insertableItems);
            startEndDifference = index;

            foreach (var item in insertableItems)
            {
                Changes.Add(ItemChange.Add(item, startEndDifference));
                startEndDifference += 1;
            }
        }

        // Adjust indices on subsequent items only if the operations didn't match.
        if (removeCount != insertCount)
        {
            // Trailing items get a ChangeIndex from old to new position. For [a,b,c,d] with
            // ReplaceRange(1, 1, [x,y]): Remove(b,1), Add(x,1), Add(y,2), then ChangeIndex(c,2,3)
            // and ChangeIndex(d,3,4).
            startEndDifference = index + removeCount;

            var end = index + insertCount;
            var total = Items.Count;

            while (end < total)
            {
                Changes.Add(ItemChange.ChangeIndex(Items[end], startEndDifference, end));
                end += 1;
                startEndDifference += 1;
            }
        }

        if (Changes.Count == 0)
        {
            return false;
        }

        InvalidateReadOnly();

        return true;
    }

    /// <summary>
    /// Writes items over positions from index onward and appends once past the end, returning the
    /// position after the last one consumed. When overwriting from 0 with at least Count items, the
    /// CanSetItem and CanInsertItem hooks are bypassed. For [a,b,c] with OverwriteRange(1,
    /// [b,x,y]): b matches and is skipped, x replaces c (Remove(c,2), Add(x,2)), and y is appended
    /// (Add(y,3)); it returns 4.
    /// </summary>
    public int OverwriteRange(int index, IReadOnlyArray<T> items)
    {
        var clear = index == 0 && items.Count >= Count;
        Guard.IsBetween(0, Count, index, nameof(index));

        var i = index;

        foreach (var item in items)
        {
            var inRange = i < Count;
            var current = inRange ? Items[i] : default;
            var matches = inRange && ItemsMatch(item, current);
            var canReplace = inRange && (clear || CanSetItem(item, i));
            var canInsert = !canReplace && i == Count && (clear || CanInsertItem(item, i));

            // A refused item still consumes its position if it matches the current one; otherwise
            // it is dropped and the next item tries the same position.
            if (!canReplace && !canInsert)
            {
                if (matches)
                {
                    i += 1;
                }
                continue;
            }

            if (canReplace)
            {
                var replacing = Items[i];

                if (!matches)
                {
                    Items[i] = item;
                    Changes.Add(ItemChange.Remove(replacing, i));
                    Changes.Add(ItemChange.Add(item, i));
                }

                i += 1;
            }
            else
            {
                Items.Add(item);
                Changes.Add(ItemChange.Add(item, i));
                i += 1;
            }
        }

        InvalidateReadOnly();

        return i;
    }

    public bool RemoveIndices(IReadOnlyArray<int> indices)
    {
        if (indices.Count == 0)
        {
            return false;
        }

        // Sorted and de-duplicated, so the single pass below can walk indices in step with the
        // items.
        var orderedIndices = indices.OrderBy(i => i).Distinct().ToArray();

        if (orderedIndices.IsSequential())
        {
            // Sequential indices reduce to one contiguous range.
            return RemoveRange(orderedIndices[0], orderedIndices.Length);
        }

        var minIndex = orderedIndices.First();
        var maxIndex = orderedIndices.Last();

        Guard.IsBetween(0, maxIndex, minIndex, "min");
        Guard.IsBetween(minIndex, Count - 1, maxIndex, "max");

        var index = 0;
        var removeIndex = 0;
        var totalRemoved = 0;

        foreach (var item in Items)
        {
            // Survivors after the first removal shift down by the number removed so far. For
            // [a,b,c,d] with {0,2}: Remove(a,0), ChangeIndex(b,1,0), Remove(c,2),
            // ChangeIndex(d,3,1).
            if (removeIndex < orderedIndices.Length && index == orderedIndices[removeIndex])
            {
                Changes.Add(ItemChange.Remove(item, index));
                totalRemoved++;
                removeIndex++;
            }
            else if (totalRemoved > 0)
            {
                Changes.Add(ItemChange.ChangeIndex(item, index, index - totalRemoved));
            }

            index++;
        }

        // Removing from the highest index down keeps lower indices valid.
        foreach (var removedIndex in orderedIndices.Reverse())
        {
            Items.RemoveAt(removedIndex);
        }

        InvalidateReadOnly();

        return true;
    }

    public bool Sort(Comparison<T> sort)
    {
        if (Count <= 1)
        {
            return false;
        }

        // The Sort extension reports the index changes it made; no changes means the order already
        // held.
        Items.Sort(sort, out var changes);

        if (changes.Count == 0)
        {
            return false;
        }

        Changes.AddRange(changes);

        InvalidateReadOnly();

        return true;
    }

    /// <summary>
    /// Moves the selected items by shiftBy. The selected items shifted by shiftBy and the items
    /// they pass over are rewritten within the window from the lowest to the highest affected
    /// index. The shift is clamped to keep every selected item in range, e.g. indices {3} in five
    /// items with shiftBy 5 becomes 1.
    /// </summary>
    public bool ShiftItems(IReadOnlyArray<int> indices, int shiftBy)
    {
        var itemCount = Count;

        if (indices.Count == 0)
        {
            return false;
        }

        var uniqueIndices = indices.Distinct().ToArray(indices.Count);
        Array.Sort(uniqueIndices);

        var total = uniqueIndices.Length;
        var minIndex = uniqueIndices[0];
        var maxIndex = uniqueIndices[total - 1];

        Guard.IsBetween(0, maxIndex, minIndex, nameof(minIndex));
        Guard.IsBetween(minIndex, itemCount - 1, maxIndex, nameof(maxIndex));

        if (shiftBy < 0 && minIndex + shiftBy < 0)
        {
            shiftBy = -1 * minIndex;
        }
        else if (shiftBy > 0 && maxIndex + shiftBy > itemCount - 1)
        {
            shiftBy = itemCount - 1 - maxIndex;
        }

        // No shift or the list is sorted still
        if (shiftBy == 0 || IsSorted)
        {
            return false;
        }

        var minMutatingIndex = Math.Min(minIndex, minIndex + shiftBy);
        var maxMutatingIndex = Math.Max(maxIndex, maxIndex + shiftBy);
        // The number of unselected items inside the window; these fill the places the selected
        // items leave.
        var shiftRange = maxMutatingIndex - minMutatingIndex - total + 1;

        var shiftingIndices = new int[shiftRange];
        var shiftingItems = new T[shiftRange];

        var itemsAffected = new T[total];
        var itemsShifted = new T[total + shiftRange];

        var it = minMutatingIndex;
        var ufi = 0;
        var sfi = 0;

        // Pull current items
        for (; it <= maxMutatingIndex; it += 1)
        {
            if (ufi < uniqueIndices.Length && it == uniqueIndices[ufi])
            {
                itemsAffected[ufi] = Items[it];
                ufi++;
                continue;
            }
            Guard.IsBetween(0, shiftingIndices.Length - 1, sfi, "k");

            shiftingIndices[sfi] = it;
            shiftingItems[sfi] = Items[it];
            sfi++;
        }

        // Finally shift everything
        it = minMutatingIndex;
        ufi = 0;
        sfi = 0;

        // For [a,b,c,d,e], indices {1} and shiftBy 2, the window is 1..3. c and d each move down
        // one, recording ChangeIndex(c,2,1) and ChangeIndex(d,3,2), and b lands at 3 with
        // ChangeIndex(b,1,3), giving [a,c,d,b,e].
        for (; it <= maxMutatingIndex; it += 1)
        {
            // If an shifted item affects this index then assign it
            if (ufi < uniqueIndices.Length && it - shiftBy == uniqueIndices[ufi])
            {
                var item = itemsAffected[ufi];

                Items[it] = item;
                itemsShifted[it - minMutatingIndex] = item;
                Changes.Add(ItemChange.ChangeIndex(item, uniqueIndices[ufi], it));
                ufi += 1;
                continue;
            }

            // All others shift in place from their original index
            Guard.IsBetween(0, shiftingIndices.Length - 1, sfi, "k");

            var skip = shiftingItems[sfi];

            Items[it] = skip;
            itemsShifted[it - minMutatingIndex] = skip;
            Changes.Add(ItemChange.ChangeIndex(skip, shiftingIndices[sfi], it));
            sfi += 1;
        }

        InvalidateReadOnly();

        return true;
    }

    #endregion

    #region Implementations changes

    /// <summary>
    /// Extension points for subclasses; the defaults match equal items and allow every set,
    /// insert and item.
    /// </summary>
    protected virtual bool ItemsMatch(T x, T y)
    {
        return EqualityComparer<T>.Default.Equals(x, y);
    }

    protected virtual bool CanSetItem(T item, int index)
    {
        return true;
    }

    protected virtual bool CanInsertItem(T item, int index)
    {
        return true;
    }

    /// <summary>
    /// Callers record only the returned items, so an override may drop items to refuse them.
    /// </summary>
    protected virtual IReadOnlyArray<T> GetInsertableItems(IReadOnlyList<T> items, int index)
    {
        return items.ToReadOnly();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Called after every successful edit so ToReadOnly rebuilds instead of returning stale frozen
    /// copies.
    /// </summary>
    private void InvalidateReadOnly()
    {
        _readOnlyItems = null;
        _readOnlyChanges = null;
    }

    /// <summary>
    /// Reads prefer the mutable list and otherwise use the frozen array without copying it back.
    /// </summary>
    protected IReadOnlyList<T> ItemsReader => (IReadOnlyList<T>?)_items ?? _readOnlyItems ?? ReadOnlyArray<T>.Empty;

    /// <summary>
    /// The first write access after a freeze copies the frozen items into a new list.
    /// </summary>
    protected List<T> Items => _items ??= _readOnlyItems != null ? [.. _readOnlyItems] : [];

    public List<ItemChange<T>> Changes => _changes ??= _readOnlyChanges != null ? [.. _readOnlyChanges] : [];

    public virtual bool IsSorted => false;

    /// <summary>
    /// Avoids copying the frozen array just to count; the final fallback only creates an empty
    /// list.
    /// </summary>
    public int Count => _items?.Count ?? _readOnlyItems?.Count ?? Items.Count;

    public bool IsSynchronized => false;

    public object SyncRoot => this;

    public bool IsReadOnly => false;

    public IIndexedList? Owner { get; }

    public T this[int index]
    {
        get => ItemsReader[index];
        set
        {
            // Unlike the getter, the setter checks the range itself and throws before recording
            // anything.
            if (!index.IsBetween(0, Count - 1))
            {
                throw new IndexOutOfRangeException();
            }

            var current = Items[index];

            if (ItemsMatch(current, value))
            {
                return;
            }

            // A vetoed set is ignored silently rather than reported.
            if (!CanSetItem(value, index))
            {
                return;
            }

            // A set is recorded as a Remove followed by an Add at the same index.
            Changes.Add(ItemChange.Remove(current, index));
            Changes.Add(ItemChange.Add(value, index));
            Items[index] = value;

            InvalidateReadOnly();
        }
    }

    #endregion
}
