/*
 * A base list index that answers lookups by linearly scanning the owning IndexedList with its item
 * comparer, and that allows every set and insert. Subclasses replace these with faster or stricter
 * rules. The nested IndexedListBase is how a list feeds clears and change batches into the index
 * hooks.
 */
namespace OblaRo.Collections;

public class ListIndex<T>: ObservableObject
{
    public ListIndex(IndexedList<T> list)
    {
        List = list;
    }

    public virtual bool ItemsMatch(T x, T y)
    {
        return List.ItemEqualityComparer.Equals(x, y);
    }

    public virtual int IndexOf(T item)
    {
        // Override me
        return List.ReadOnly.IndexOf(item, List.ItemEqualityComparer);
    }

    public virtual int LastIndexOf(T item)
    {
        // Override me
        return List.ReadOnly.LastIndexOf(item, List.ItemEqualityComparer);
    }

    /// <summary>
    /// Compares with ItemsMatch, so overriding it changes which positions match.
    /// </summary>
    public virtual IReadOnlyArray<int> IndicesOf(T item)
    {
        var list = List.ReadOnly;
        var result = new List<int>();
        var idx = 0;
        foreach (var item2 in list)
        {
            if (ItemsMatch(item, item2))
            {
                result.Add(idx);
            }
            idx++;
        }
        return result.AsReadOnlyArray();
    }

    /// <summary>
    /// The base rule imposes no constraint, so every set and every insert is allowed.
    /// </summary>
    public virtual bool CanSetAt(int index, T item)
    {
        return true;
    }

    public virtual bool CanInsertAt(int index, T item)
    {
        return true;
    }

    public virtual IReadOnlyArray<T> GetInsertableItems(IReadOnlyList<T> items, int index, IReadOnlyList<T> allItems)
    {
        // Override me
        return items.ToReadOnly();
    }

    protected virtual void OnItemsClearing()
    {
    }

    protected virtual void OnItemsChanging(IReadOnlyArray<ItemChange<T>> changes)
    {
    }

    protected IndexedList<T> List { get; }

    public abstract class IndexedListBase : ObservableObject
    {
        public abstract ListIndex<T> Index { get; }

        protected void ClearIndex()
        {
            Index.OnItemsClearing();
        }

        /// <summary>
        /// Raw changes are normalized through CollectionChanges and written back into the caller's
        /// list, so the caller holds the same batch the index received.
        /// </summary>
        protected void UpdateIndex(List<ItemChange<T>> changes)
        {
            var cc = new CollectionChanges<T>(changes);
            changes.Clear();
            changes.AddRange(cc.Changes);
            Index.OnItemsChanging(changes.AsReadOnlyArray());
        }
    }
}
