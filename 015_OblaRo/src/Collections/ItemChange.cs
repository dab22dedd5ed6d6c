/*
 * Models changes to an ordered collection as item-level Add, Remove and ChangeIndex records and
 * reduces a batch of them to its net effect. ItemChange and its typed subclass hold one item with
 * its previous and current positions, where -1 marks the side that does not exist.
 * CollectionChanges takes a batch, passes it through RemoveRedundancies so that an item's
 * add-then-remove chains cancel and its remove-then-add pairs cancel or become moves, and then
 * files the survivors into Added, Removed and IndexChanged. The static factories and extension
 * methods build CollectionChanges or CollectionChanges<T> instances from item arrays or from the
 * difference of two arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using OblaRo.Extensions;

namespace OblaRo.Collections
{
    public class CollectionChanges : ICollectionChanges, IEnumerable<ItemChange>, IEnumerable
    {
        /// <summary>
        /// The three lists hold the items, not the change records, in the order the reduced changes
        /// come out, which is grouped by item.
        /// </summary>
        public CollectionChanges(IReadOnlyCollection<ItemChange> changes)
        {
            List<object> added = new List<object>();
            List<object> removed = new List<object>();
            List<object> indexChanged = new List<object>();

            IReadOnlyArray<ItemChange> changesWithoutRedundancies = RemoveRedundancies(changes);

            foreach (var change in changesWithoutRedundancies)
                switch (change.Change)
                {
                    case ItemChange.ItemChangeType.Remove:
                        removed.Add(change.Item);
                        break;
                    case ItemChange.ItemChangeType.Add:
                        added.Add(change.Item);
                        break;
                    case ItemChange.ItemChangeType.ChangeIndex:
                        indexChanged.Add(change.Item);
                        break;
                    default:
                        // A Change value other than the three enum members ends construction here.
                        throw new ArgumentOutOfRangeException();
                }

            Changes = changesWithoutRedundancies.ToReadOnly();
            Added = new ReadOnlyArray<object>(added, true);
            Removed = new ReadOnlyArray<object>(removed, true);
            IndexChanged = new ReadOnlyArray<object>(indexChanged, true);
        }

        /// <summary>
        /// An empty set of changes, for which HasIndexChangesOnly is false.
        /// </summary>
        public CollectionChanges()
        {
            Changes = ReadOnlyArray<ItemChange>.Empty;
            Added = ReadOnlyArray<object>.Empty;
            Removed = ReadOnlyArray<object>.Empty;
            IndexChanged = ReadOnlyArray<object>.Empty;
        }

        /// <summary>
        /// Groups changes by item using default equality, with groups in first-seen order and each
        /// group keeping its input order. Each group is reduced on its own, so the result lists one
        /// item's changes together.
        /// </summary>
        public static IReadOnlyArray<T> RemoveRedundancies<T>(IReadOnlyCollection<T> changes) where T : ItemChange
        {
            Guard.DoesNotContainNull(changes, nameof(changes));

            List<T> reducedChanges = new List<T>();

            foreach (var group in changes.GroupBy(c => c.Item).ToList())
            {
                if (group.Count() == 1)
                {
                    reducedChanges.Add(group.Single());
                    continue;
                }

                // A group that starts with Add and ends with Remove is dropped entirely when its
                // entries form one unbroken chain: each PreviousIndex equals the CurrentIndex
                // before it, starting from the Add's -1. For example, Add@2, ChangeIndex 2→4,
                // Remove@4 leaves nothing for that item.
                ItemChange first = group.First(), last = group.Last();

                if (first.Change == ItemChange.ItemChangeType.Add &&
                    last.Change == ItemChange.ItemChangeType.Remove)
                {
                    int i = first.PreviousIndex;

                    bool allMatches = true;

                    foreach (var change in group)
                    {
                        if (change.PreviousIndex != i)
                        {
                            allMatches = false;
                            break;
                        }

                        i = change.CurrentIndex;
                    }

                    if (allMatches)
                        continue;
                }

                // Otherwise each Remove that is later followed by an Add is folded together with
                // every entry between them.
                List<T> itemChanges = new List<T>(group);

                int removedIndex = -1;
                for (int i = 0; i < itemChanges.Count; i++)
                {
                    var change = itemChanges[i];

                    switch (change.Change)
                    {
                        case ItemChange.ItemChangeType.Remove:
                            removedIndex = i;
                            break;
                        case ItemChange.ItemChangeType.Add:
                            if (removedIndex >= 0)
                            {
                                // count covers the Remove and the entries up to, but not
                                // including, this Add. If the Add lands back at the Remove's old
                                // position the Add is dropped too and the pair vanishes; otherwise
                                // the Add is replaced by a ChangeIndex from the old position to
                                // the new one. For example, [Remove@3, Add@5] becomes [ChangeIndex
                                // 3→5] and [Remove@3, Add@3] becomes empty.
                                int count = i - removedIndex;

                                if (change.CurrentIndex == itemChanges[removedIndex].PreviousIndex)
                                    count++;
                                else
                                {
                                    // The flag is needed because a Remove's CurrentIndex is -1;
                                    // taking its PreviousIndex gives the position the item was
                                    // removed from.
                                    itemChanges[i] = (T)itemChanges[removedIndex].ChangeIndex(
                                        change.CurrentIndex,
                                        doNotChangePreviousIndex: true);
                                }

                                itemChanges.RemoveRange(removedIndex, count);
                                // Moving i back by count keeps the loop aligned after the shrink.
                                // In [Remove@3, Add@3], i goes from 1 to -1 and the loop's i++
                                // resumes at 0; in [Remove@3, Add@5], i goes to 0, which is the
                                // new ChangeIndex entry.
                                i -= count;

                                // The reset means a later Add only pairs with a Remove seen after
                                // this merge.
                                removedIndex = -1;
                            }
                            break;
                    }
                }

                reducedChanges.AddRange(itemChanges);
            }

            return reducedChanges.AsReadOnlyArray();
        }

        #region IEnumerable<ItemChange> implementation

        IEnumerator<ItemChange> IEnumerable<ItemChange>.GetEnumerator()
        {
            return Changes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return ((IEnumerable)Changes).GetEnumerator();
        }

        #endregion IEnumerable<ItemChange> implementation

        /// <summary>
        /// Concatenates the changes of all arguments in argument order. The new instance reduces
        /// them again, so changes can also cancel across batches.
        /// </summary>
        public static CollectionChanges<T> Create<T>(params CollectionChanges<T>[] changes)
        {
            return new CollectionChanges<T>(changes.SelectMany(c => c.Changes).ToArray());
        }

        /// <summary>
        /// Null arrays count as empty. Except uses default equality and yields distinct items, so
        /// duplicates collapse. The indices of the resulting changes are positions within the two
        /// difference sequences, not within current or previous.
        /// </summary>
        public static CollectionChanges<T> CreateFromDifference<T>(IReadOnlyArray<T> current, IReadOnlyArray<T> previous)
        {
            if (current == null) current = ReadOnlyArray<T>.Empty;
            if (previous == null) previous = ReadOnlyArray<T>.Empty;

            var added = current.Except(previous).ToReadOnly();
            var removed = previous.Except(current).ToReadOnly();

            return Create(added, removed);
        }

        /// <summary>
        /// Adds are listed before Removes, so an item in both lists forms a group that starts with
        /// Add.
        /// </summary>
        public static CollectionChanges<T> Create<T>(IReadOnlyArray<T> added, IReadOnlyArray<T> removed)
        {
            List<ItemChange<T>> changes = new List<ItemChange<T>>(added.Count + removed.Count);

            changes.AddRange(ItemChange.Adds(added));
            changes.AddRange(ItemChange.Removes(removed));

            return new CollectionChanges<T>(changes);
        }

        public static CollectionChanges<T> CreateAdded<T>(IReadOnlyArray<T> added)
        {
            List<ItemChange<T>> changes = new List<ItemChange<T>>(added.Count);

            changes.AddRange(ItemChange.Adds(added));

            return new CollectionChanges<T>(changes);
        }

        public static CollectionChanges<T> CreateRemoved<T>(IReadOnlyArray<T> removed)
        {
            List<ItemChange<T>> changes = new List<ItemChange<T>>(removed.Count);

            changes.AddRange(ItemChange.Removes(removed));

            return new CollectionChanges<T>(changes);
        }

        /// <summary>
        /// False for an empty set; true only when every change is a ChangeIndex.
        /// </summary>
        public bool HasIndexChangesOnly => Added.Count == 0 && Removed.Count == 0 && IndexChanged.Count > 0;

        public int Count => Changes.Count;
        public IReadOnlyArray<ItemChange> Changes { get; protected set; }
        public IReadOnlyArray Added { get; protected set; }
        public IReadOnlyArray Removed { get; protected set; }
        public IReadOnlyArray IndexChanged { get; protected set; }
    }

    public class ItemChange<T> : ItemChange
    {
        public ItemChange(T item, ItemChange.ItemChangeType change, int previousIndex, int currentIndex) 
            : base(item, change, previousIndex, currentIndex)
        {
            Item = item;
        }

        /// <summary>
        /// Without the flag the new record starts from this record's CurrentIndex, so moves chain.
        /// For example, an Add@2 passed 5 gives ChangeIndex 2→5.
        /// </summary>
        public override ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false)
        {
            return new ItemChange<T>(
                Item,
                ItemChangeType.ChangeIndex,
                doNotChangePreviousIndex ? PreviousIndex : CurrentIndex,
                newIndex);
        }

        /// <summary>
        /// A typed view of the same item; the base Item still returns it as object.
        /// </summary>
        public new T Item { get; }
    }

    public abstract class ItemChange
    {
        /// <summary>
        /// The members start at 1, so default(ItemChangeType) matches none of them.
        /// </summary>
        public enum ItemChangeType
        {
            Remove = 1,
            Add = 2,
            ChangeIndex = 3
        }

        public override string ToString()
        {
            return $"{{{Change} {Item}; {GetHashCode():X8}}}";
        }

        public abstract ItemChange ChangeIndex(int newIndex, bool doNotChangePreviousIndex = false);

        /// <summary>
        /// Enforces the index convention: -1 for the missing side and a non-negative value for the
        /// present side. Values outside the enum skip these checks.
        /// </summary>
        protected ItemChange(object item, ItemChangeType change, int previousIndex, int currentIndex)
        {
            switch (change)
            {
                case ItemChangeType.Remove:
                    Guard.IsBetween(0, int.MaxValue, previousIndex, nameof(previousIndex));
                    Guard.AreEqual(-1, currentIndex, nameof(currentIndex));
                    break;
                case ItemChangeType.Add:
                    Guard.AreEqual(-1, previousIndex, nameof(previousIndex));
                    Guard.IsBetween(0, int.MaxValue, currentIndex, nameof(currentIndex));
                    break;
                case ItemChangeType.ChangeIndex:
                    Guard.IsBetween(0, int.MaxValue, previousIndex, nameof(previousIndex));
                    Guard.IsBetween(0, int.MaxValue, currentIndex, nameof(currentIndex));
                    break;
            }

            Item = item;
            Change = change;
            PreviousIndex = previousIndex;
            CurrentIndex = currentIndex;
        }

        public static ItemChange<T> Add<T>(T item, int index)
        {
            return new ItemChange<T>(item, ItemChangeType.Add, -1, index);
        }

        public static ItemChange<T> Remove<T>(T item, int index)
        {
            return new ItemChange<T>(item, ItemChangeType.Remove, index, -1);
        }

        public static ItemChange<T> ChangeIndex<T>(T item, int oldIndex, int newIndex)
        {
            return new ItemChange<T>(item, ItemChangeType.ChangeIndex, oldIndex, newIndex);
        }

        /// <summary>
        /// Each item gets its 0-based position in items as its index.
        /// </summary>
        public static CollectionChanges<T> Adds<T>(IReadOnlyArray<T> items)
        {
            return new CollectionChanges<T>(
                items.Select((n, i) => Add(n, i)).ToArray());
        }

        /// <summary>
        /// The non-generic counterpart, which boxes the items via Cast&lt;object&gt;. The count is
        /// read once and passed on to ToArray.
        /// </summary>
        public static CollectionChanges Adds(IReadOnlyArray items)
        {
            int count = items.Count;
            return new CollectionChanges(
                items.Cast<object>()
                    .Select((n, i) => new ItemChange<object>(n, ItemChangeType.Add, -1, i))
                    .ToArray(count).AsReadOnlyArray());
        }

        public static CollectionChanges<T> Removes<T>(IReadOnlyArray<T> items)
        {
            return new CollectionChanges<T>(
                items.Select((n, i) => Remove(n, i)).ToArray());
        }

        public static CollectionChanges Removes(IReadOnlyArray items)
        {
            int count = items.Count;
            return new CollectionChanges(
                items.Cast<object>()
                    .Select((n, i) => new ItemChange<object>(n, ItemChangeType.Remove, i, -1))
                    .ToArray(count).AsReadOnlyArray());
        }

        public object Item { get; }
        public ItemChangeType Change { get; }
        public int PreviousIndex { get; }
        public int CurrentIndex { get; }
    }

    public static class ItemChangeExtensions
    {
        /// <summary>
        /// Wrapping in CollectionChanges means redundancies are removed at this point.
        /// </summary>
        public static ICollectionChanges<T> ToCollectionChanges<T>(this IReadOnlyCollection<ItemChange<T>> changes)
        {
            return new CollectionChanges<T>(changes);
        }

        public static ICollectionChanges ToCollectionChanges(this IReadOnlyCollection<ItemChange> changes)
        {
            return new CollectionChanges(changes);
        }
    }
}
