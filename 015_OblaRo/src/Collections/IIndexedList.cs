using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

using OblaRo.Collections.Specialized;

namespace OblaRo.Collections;

/// <summary>
/// An ordered, read/write, non-generic list of objects that is optimized for:
///   • tracking object relationships, and
///   • queries involving multiple properties.
/// </summary>
/// <remarks>
/// <para>
///   Each item's position in this list is intended to reflect its layout, where order
///   (nor small changes in index) need not have any significance. This makes this class
///   suitable for collections where layout may change unpredictably, including randomly
///   or dynamically.
/// </para>
/// <para>
///   Changes cannot be made concurrently. For example, changing an item's layout during
///   enumeration, or adding an item to a group during a query.
/// </para>
/// <para>
///   This interface is useful when we don't know the item's type.
/// </para>
/// <para>
///  <see cref="IIndexedList{T}"/>
/// </para>
/// </remarks>
public interface IIndexedList : IList, ICollection, IEnumerable, IReadOnlyIndexedList, IHasReadOnly
{
   /// <summary>
   /// Returns the position of an item in this list.
   /// </summary>
   /// <param name="value">The item to find.</param>
   /// <returns>
   /// The item's index in this list, or -1 if the list doesn't contain it.
   /// </returns>
   new int IndexOf(Object value);

   /// <summary>
   /// Replaces all items in this list.
   /// </summary>
   /// <param name="items">Replacement items.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>True if the list changes; otherwise false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool SetItems(IReadOnlyArray items, CancellationToken token = default);

   /// <summary>
   /// Adds items from an <see cref="IReadOnlyArray"/> to this list.
   /// </summary>
   /// <param name="index">The index of where to insert the items.</param>
   /// <param name="items">Items to insert. Any items already in the list are ignored.</param>
   /// <returns>True if this list changes; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool InsertRange(int index, IReadOnlyArray items);

   /// <summary>
   /// Adds items from an <see cref="IReadOnlyArray"/> to the end of this list.
   /// </summary>
   /// <param name="items">Items to add. Any items already in the list are ignored.</param>
   /// <returns>True if the list changes; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool AddRange(IReadOnlyArray items);

   /// <summary>
   /// Removes a set of items from the list.
   /// </summary>
   /// <param name="items">Items to remove.</param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   int RemoveRange(IReadOnlyArray items);

   /// <summary>
   /// Removes a range of items from the list.
   /// </summary>
   /// <param name="index">The index of the first item to remove.</param>
   /// <param name="count">The number of items to remove.</param>
   /// <returns>The number of items removed</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   int RemoveRange(int index, int count);

   /// <summary>
   /// Changes the index positions of the specified items by the indicated amount.
   /// </summary>
   /// <param name="indices">Indices of items whose index position will change.</param>
   /// <param name="shiftBy">
   /// The amount by which to change the indexes of each item.
   /// </param>
   /// <returns>The list of items that shifted.</returns>
   /// <remarks>
   /// <para>
   ///   <paramref name="shiftBy"/> must be a positive number for each index to be incremented.
   ///   <paramref name="shiftBy"/> must be a negative number for each index to be decremented.
   /// </para>
   /// <para>
   ///   The position of ones with a shifted index will remain in tact, while the space
   ///   between the items in this list will change.
   /// </para>
   /// <para>
   ///   Events are raised before and after the items change.
   /// </para>
   /// </remarks>
   IReadOnlyArray<Object> ShiftItems(IReadOnlyArray<int> indices, int shiftBy);
}

/// <summary>
/// An ordered, read/write, generic list of objects that is optimized for:
///   • tracking object relationships, and
///   • queries involving multiple properties.
/// </summary>
/// <remarks>
/// <para>
///   Each item's position in this list is intended to reflect its layout, where order
///   (nor small changes in index) need not have any significance. This makes this class
///   suitable for collections where layout may change unpredictably, including randomly
///   or dynamically.
/// </para>
/// <para>
///   Changes cannot be made concurrently. For example, changing an item's layout during
///   enumeration, or adding an item to a group during a query.
/// </para>
/// </remarks>
public interface IIndexedList<T> : IList<T>, IHasReadOnly<T>, INotify
{
   //----------------------------------------------------------
   // Properties
   //

   /// <summary>
   /// Object used to synchronize access to the collection.
   /// </summary>
   new Object SyncRoot { get; }

   /// <summary>
   /// Index kept alongside the items to speed queries over item relationships and properties; it
   /// describes the same items as the list, so a change made to one without the other leaves
   /// queries returning stale positions.
   /// </summary>
   ListIndex<T> Index { get; }

   /// <summary>
   /// Decides when two items count as the same, which governs every "already in the list" check, so
   /// the ignore-duplicates rule in TryAdd, AddRange and InsertRange, and the matches found by
   /// IndicesOf, RemoveAll and ReplaceFirst, all follow this comparer rather than reference
   /// identity.
   /// </summary>
   IEqualityComparer<T> ItemEqualityComparer { get; }

   /// <summary>
   /// Comparison used by Sort when it is not given one of its own; as the remarks say, order
   /// carries no meaning beyond layout, so changing this rearranges positions without changing
   /// membership. Sort has no effect when handed a null comparison, so a null here leaves the order
   /// as it was.
   /// </summary>
   Comparison<T> Sorter { get; set; }

   //----------------------------------------------------------
   // Methods
   //

   /// <summary>
   /// Sorts all items in this list according to the criteria defined by 
   /// the <see cref="Sorter"/>.
   /// </summary>
   /// <param name="sorter">Used to sort the list.</param>
   /// <returns>True if the items are sorted; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Has no effect if <paramref name="sorter"/> is null.
   ///   </para>
   /// </remarks>
   bool Sort(Comparison<T> sorter);

   /// <summary>
   /// Replaces all items in this list.
   /// </summary>
   /// <param name="item">The replacement for all replaced items.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>True if the list changed; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool SetItems(T item, CancellationToken token = default);

   /// <summary>
   /// Replaces all items in this list.
   /// </summary>
   /// <param name="items">Replacement items.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>True if the list changed; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool SetItems(IReadOnlyList<T> items, CancellationToken token = default);

   /// <summary>
   /// Adds an item to the list at a specified position.
   /// </summary>
   /// <param name="index">The index at which to insert the item.</param>
   /// <param name="item">The item to insert.</param>
   /// <returns>True if the list changed; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     This is equivalent to <see cref="IList{T}.Insert(int, T)"/>, but returns whether
   ///     the list changed or not.
   ///   </para>
   /// </remarks>
   bool TryInsert(int index, T item);

   /// <summary>
   /// Gets the positions of all occurrences of a specific item in this list.
   /// </summary>
   /// <param name="item">The item to find.</param>
   /// <returns>
   /// The item's indices in this list, which are empty if the list doesn't contain it.
   /// </returns>
   IReadOnlyArray<int> IndicesOf(T item);

   /// <summary>
   /// Changes the index positions of the specified items by the indicated amount.
   /// </summary>
   /// <param name="indices">Indices of items to shift.</param>
   /// <param name="shiftBy">
   /// The amount by which to change the indexes of each item.
   /// </param>
   /// <returns>The items after they're shifted.</returns>
   /// <remarks>
   /// <para>
   ///   <paramref name="shiftBy"/> must be a positive number for each index to be incremented.
   ///   <paramref name="shiftBy"/> must be a negative number for each index to be decremented.
   /// </para>
   /// <para>
   ///   The position of ones with a shifted index will remain in tact, while the space
   ///   between the items in this list will change.
   /// </para>
   /// <para>
   ///   Events are raised before and after the items change.
   /// </para>
   /// </remarks>
   IReadOnlyArray<T> ShiftItems(IReadOnlyArray<int> indices, int shiftBy);

   /// <summary>
   /// Replaces a range of items in this list.
   /// </summary>
   /// <param name="index">The start of the range to replace.</param>
   /// <param name="items">A list of replacement items.</param>
   /// <param name="removeItemsAfterRange">
   ///   When true, indicates that items after the last item in <paramref name="items"/>
   ///   should be removed.
   /// </param>
   /// <returns>True if the list changed; otherwise false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool ReplaceRange(
      int index, IReadOnlyArray<T> items, bool removeItemsAfterRange = false);

   /// <summary>
   /// Replaces a range of items in this list.
   /// </summary>
   /// <param name="index">The start of the range to replace.</param>
   /// <param name="removeCount">
   /// An amount of items to remove <i>beginning at</i> <paramref name="index"/>.
   /// </param>
   /// <param name="insert">Items to insert where items were removed.</param>
   /// <returns>
   /// True if the list changed; otherwise false.
   /// </returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool ReplaceRange(int index, int removeCount, IReadOnlyArray<T> insert);

   /// <summary>
   /// Replaces an item in the list with another item.
   /// </summary>
   /// <param name="item">An item to replace.</param>
   /// <param name="replaceWith">The item to replace it with.</param>
   /// <returns>True if the list changes; otherwise false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change. Has no effect if the
   ///     specified item is not in this list.
   ///   </para>
   /// </remarks>
   bool ReplaceFirst(T item, T replaceWith);

   /// <summary>
   /// Adds an item to the end of the list if not already present.
   /// </summary>
   /// <param name="item">The item to add.</param>
   /// <returns>
   ///   True if the list changes as a result of the addition; otherwise false.
   /// </returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   ///   <para>
   ///     Has no effect if the item is already in the list.
   ///   </para>
   /// </remarks>
   bool TryAdd(T item);

   /// <summary>
   /// Adds items from an <see cref="IReadOnlyArray{T}"/> to the end of this list.
   /// </summary>
   /// <param name="items">Items to add. Any items already in the list are ignored.</param>
   /// <returns>True if the list changes; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the items change.
   ///   </para>
   /// </remarks>
   bool AddRange(IReadOnlyArray<T> items);

   /// <summary>
   /// Inserts items from an <see cref="IReadOnlyArray{T}"/> to this list.
   /// </summary>
   /// <param name="index">The index of where to insert the items.</param>
   /// <param name="items">Items to insert. Any items already in the list are ignored.</param>
   /// <returns>True if this list changes; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   bool InsertRange(int index, IReadOnlyArray<T> items);

   /// <summary>
   /// Gets the position of the last occurrence of a specific item in this list.
   /// </summary>
   /// <param name="item">The item to find.</param>
   /// <returns>
   ///  The index of the item's last occurrence in this list, or -1 if the list
   ///  doesn't contain it.
   /// </returns>
   int LastIndexOf(T item);

   /// <summary>
   /// Removes the last occurrence of an item from the list.
   /// </summary>
   /// <param name="item">The item to remove.</param>
   /// <returns>True if the item was removed; otherwise, false.</returns>
   /// <remarks>
   ///   <para>
   ///     Has no effect if the item is not found in the list, or if there 
   ///     aren't any items in the list.
   ///   </para>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   bool RemoveLast(T item);

   /// <summary>
   /// Removes all occurrences of an item from the list.
   /// </summary>
   /// <param name="item">The item to remove.</param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Has no effect if the item is not found in the list, or if there 
   ///     aren't any items in the list.
   ///   </para>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveAll(T item);

   /// <summary>
   /// Removes all items that match a predicated from this list.
   /// </summary>
   /// <param name="predicate">
   /// The method that evaluates each element to remove.
   /// </param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveAll (Func<T, bool> predicate);

   /// <summary>
   /// Removes all occurrences of items of a specified type from the list that 
   /// match a predicate.
   /// </summary>
   /// <param name="predicate">
   /// The method that evaluates each element to remove.
   /// </param>
   /// <typeparam name="TRemove">Type type of items to remove.</typeparam>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveAllOfType<TRemove>(Func<TRemove, bool> predicate = null)
      where TRemove : T;

   /// <summary>
   /// Removes a range of items from the list.
   /// </summary>
   /// <param name="index">Where to begin removal.</param>
   /// <param name="count">How many items to remove.</param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveRange(int index, int count);

   /// <summary>
   /// Removes all items starting at the specified position.
   /// </summary>
   /// <param name="index">Where to begin removal.</param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveRange (int index);

   /// <summary>
   /// Removes a set of items from the list.
   /// </summary>
   /// <param name="items">Items to remove.</param>
   /// <returns>The number of items removed.</returns>
   /// <remarks>
   ///   <para>
   ///     Events are raised before and after the list changes.
   ///   </para>
   /// </remarks>
   int RemoveRange (IReadOnlyArray<T> items);
}
