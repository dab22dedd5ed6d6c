using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Utils;

namespace OblaRo.Extensions
{
    ///<summary>Defines enumerable (of T) extensions.</summary>
    public static class EnumerableExtensions
    {
        ///<summary>Returns everything in the enumeration <paramref name="t" /> except <paramref name="item" />.</summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> t, T item) { return t.Where(i => !EqualityComparer<T>.Default.Equals(i, item)); }

        ///<summary>Returns the items of <paramref name="en" /> that lie within <paramref name="range" />, or nothing when the range is empty.</summary>
        public static IEnumerable<T> TakeRange<T>(this IEnumerable<T> en, RangeI range)
        {
            // An empty range returns an empty array without enumerating the source.
            if (range.IsEmpty)
                return Array.Empty<T>();

            // Skip and Take stop quietly at the end of the source, so a range past the end yields
            // fewer items or none.
            return en.Skip(range.Begin).Take(range.Length);
        }

        ///<summary>Converts the specified enumeration
        ///to an array of T. If <paramref name="items"/>
        ///is already an array of T it will be returned
        ///directly. If that is not the case the enumerable
        ///is iterated, using an estimated number of items, <paramref name="estimatedCount" />,
        ///to purvey its items into a T[] array.</summary>
        public static T[] ToArray<T>(this IEnumerable<T> items, int estimatedCount)
        {
            var list = items.ToReadOnlyList<T>(false, estimatedCount);
            // When the list is already a T[], as it is for array input, that same instance is
            // returned. Writes to the result then change the caller's array.
            return list as T[] ?? list.ToArray();
        }

        ///<summary>Converts the specified enumeration
        ///to an array of T. If <paramref name="items"/>
        ///is already an array of T it will be returned
        ///directly. If that is not the case the enumerable
        ///is iterated, using an estimated number of items, <paramref name="estimatedCount" />,
        ///to purvey its items into a T[] array.</summary>
        public static T[] ToArray<T>(this IEnumerable items, int estimatedCount)
        {
            var list = items.ToReadOnlyList<T>(false, estimatedCount);
            return list as T[] ?? list.ToArray();
        }

        ///<summary>Converts the specified enumeration
        ///to an array of T. If <paramref name="items"/>
        ///is already an array of T it will be returned
        ///directly. If that is not the case the enumerable
        ///is iterated  to purvey its items into a T[] array.</summary>
        public static T[] ToArray<T>(this IEnumerable items)
        {
            var list = items.ToReadOnlyList<T>(false, null);
            // With no estimate and a source that is not a collection, every item goes through the
            // list and is then copied once more into the result array.
            return list as T[] ?? list.ToArray();
        }

        ///<summary>Converts the specified enumeration
        ///to a read-only list of T, the return instance
        ///may not be a List or even and IList instance.</summary>
        ///<param name="excludeItemsNotOfTypeT">When true if an item in <paramref name="items" /> is not assignable to T it will not be included in the returned list.</param>
        ///<param name="approximateCount">If the total number of elements aren't known, this is a estimate of approximately how many will be in the enumeration.</param>
        public static IReadOnlyList<T> ToReadOnlyList<T>(this IEnumerable items, bool excludeItemsNotOfTypeT, int? approximateCount)
        {
            // These cases return the source or its read-only view without copying. Callers
            // therefore get a view of the original items and not a snapshot.
            if (items is T[] array)
                return array;

            if (items is IHasReadOnly<T> hasReadOnly)
                return hasReadOnly.ReadOnly;

            if (items is IReadOnlyArray<T> readOnlyArray)
                return readOnlyArray;

            List<T> backingList = null;
            T[] backingArray = Array.Empty<T>();
            IEnumerator iter = null;
            // A known count is looked up only when the caller gave no estimate. An estimate from
            // the caller is kept even when the collection could report its exact count.
            if (!approximateCount.HasValue)
            {
                // The non-generic read-only view supplies a count ahead of enumeration when the
                // source has no generic view.
                if (items is IHasReadOnly hasReadOnlyNG)
                {
                    // Use the read-only, non-generic type interface to understand the possible type beforehand
                    var v = hasReadOnlyNG.ReadOnly;
                    approximateCount = v.Count;
                    iter = v.GetEnumerator();
                }

                // Later matches replace both the count and the enumerator picked up above, so the
                // generic collection interfaces take priority over the non-generic read-only view.
                if (items is ICollection<T> collectionT)
                {
                    approximateCount = collectionT.Count;
                    iter = collectionT.GetEnumerator();
                }
                else if (items is IReadOnlyCollection<T> readOnlyCollectionT)
                {
                    approximateCount = readOnlyCollectionT.Count;
                    iter = readOnlyCollectionT.GetEnumerator();
                }
            }

            // The array is sized to the estimate or count up front. A low estimate only means that
            // later items spill into the list.
            if (approximateCount != null)
                backingArray = new T[approximateCount.Value];

            // The source is enumerated directly only when none of the interfaces above supplied an
            // enumerator.
            iter ??= items.GetEnumerator();
            var localCount = -1;

            while (iter.MoveNext())
            {
                // localCount is the index of the last filled slot and starts at -1. Items fill the
                // preallocated array until it is full. When no estimate exists, backingArray is
                // empty, so every item goes to the list.
                if (localCount + 1 < backingArray.Length)
                {
                    // Items that are not T are skipped before localCount moves, so they leave no
                    // gaps in the array. When exclusion is off, the cast below throws for any item
                    // that is not T.
                    if (excludeItemsNotOfTypeT && (!(iter.Current is T)))
                        continue;

                    localCount++;
                    backingArray[localCount] = (T)iter.Current;
                }
                else
                {
                    // The same type filter applies once the items overflow into the list, so
                    // skipped items never reach the cast.
                    if (excludeItemsNotOfTypeT && (!(iter.Current is T)))
                        continue;

                    if (backingList == null)
                    {
                        // From here on the items go to a growable list. It is seeded with every
                        // item already stored in the array, so the order is kept, and the array is
                        // dropped so the final trim step does not run.
                        backingList = new List<T>(backingArray);
                        backingArray = Array.Empty<T>();
                    }
                    backingList.Add((T)iter.Current);
                }
            }

            // This runs when fewer items arrived than the estimate allowed for. The array is
            // trimmed to the real count, so the length of the result always equals the number of
            // items taken. For example, an estimate of 10 with 7 items gives localCount 6 and a
            // new array of length 7.
            if (localCount < backingArray.Length - 1)
            {
                // We've got too many elements
                var resizedArray = new T[localCount + 1];
                Array.Copy(backingArray, resizedArray, localCount + 1);
                return resizedArray;
            }

            // Only one of the two stores holds the items at this point. The list exists only if
            // the array overflowed.
            return backingList ?? (IReadOnlyList<T>)backingArray;
        }

        ///<summary>Converts the <paramref name="groupings" /> to a dictionary that maps each key to a list of its grouped values.</summary>
        public static Dictionary<TKey, List<TValue>> ToDictionary<TKey, TValue>(this IEnumerable<IGrouping<TKey, TValue>> groupings) { return groupings?.ToDictionary(g => g.Key, g => g.ToList()) ?? throw new ArgumentNullException(nameof(groupings)); }

        ///<summary>Converts the <paramref name="groupings" /> to a read-only dictionary that maps each key to a read-only array of its grouped values.</summary>
        public static IReadOnlyDictionary<TKey, IReadOnlyArray<TValue>> ToReadOnlyDictionary<TKey, TValue>(this IEnumerable<IGrouping<TKey, TValue>> groupings) { return groupings?.ToDictionary(g => g.Key, g => g.ToList().AsReadOnlyArray()) ?? throw new ArgumentNullException(nameof(groupings));}

        ///<summary>Determines if the first linear sequence of elements is equivalent to the
        ///second linear sequence of elements, with the option for them to be in a different order.</summary>
        public static bool SequenceEqual(this IReadOnlyList<int> t, IReadOnlyList<int> other, bool allowDifferentOrder = false)
        {
            if (t.Count != other.Count)
                return false;

            if (allowDifferentOrder)
            {
                // With allowDifferentOrder set, equal counts are checked first. After that, every
                // element of other must appear the same number of times in both lists.
                foreach (var o in other)
                {
                    if (t.Count(i => i == o) != other.Count(j => j == o))
                        return false;
                }
                return true;
            }
            // In order, elements are compared position by position.
            return Enumerable.SequenceEqual(t, other);
        }

        ///<summary>Determines if the first linear sequence of elements is equivalent to the
        ///second linear sequence of elements, with the option for them to be in a different order.</summary>
        public static bool SequenceEqual(this IReadOnlyList<string> t, IReadOnlyList<string> other, bool allowDifferentOrder = false) { return t.SequenceEqual(other, allowDifferentOrder, StringComparison.Ordinal); }

        ///<summary>Determines if the first linear sequence of elements is equivalent to the
        ///second linear sequence of elements, with using a specific string comparison.</summary>
        public static bool SequenceEqual(this IReadOnlyList<string> t, IReadOnlyList<string> other, StringComparison comparison) { return t.SequenceEqual(other, false, comparison); }

        ///<summary>Determines if the first linear sequence of elements is equivalent to the
        ///second linear sequence of elements, with the options for them to be in a different order
        ///and to use a specified string comparison type.</summary>
        public static bool SequenceEqual(this IReadOnlyList<string> t, IReadOnlyList<string> other, bool allowDifferentOrder, StringComparison comparison)
        {
            if (t.Count != other.Count)
                return false;

            if (allowDifferentOrder)
            {
                // This is the same unordered rule as the int overload, but it uses the given
                // string comparison for each match.
                foreach (var o in other)
                {
                    if (t.Count(i => string.Compare(i, o, comparison) == 0) != other.Count(j => string.Compare(j, o, comparison) == 0))
                        return false;
                }
                return true;
            }
            // FromComparison maps the StringComparison to a matching comparer, so ordered and
            // unordered checks treat case and culture the same way.
            return Enumerable.SequenceEqual(t, other, StringComparer.FromComparison(comparison));
        }

        ///<summary>Determines if there's anything in the <paramref name="d"/> dictionary with the key <paramref name="key"/> and then
        ///either adds or updates the existing element with those arguments.</summary>
        public static void AddOrUpdate<TKey, TValue>(this ConcurrentDictionary<TKey, TValue> d, TKey key, TValue value) { d.AddOrUpdate(key, value, (k, v) => value); }

        ///<summary>Iterates each disposable in <paramref name="d" /> calling their Dispose method.</summary>
        public static void DisposeEach(this IEnumerable<IDisposable> d) { foreach (var i in d) i?.Dispose(); }

        ///<summary>Begins a notify suspension scope on each item in the collection and returns a disposable that ends them all.</summary>
        public static IDisposable BeginNotifySuspensionScopeOnEach(this IEnumerable<INotify> n, bool propagate = false)
        {
            // All scopes are opened immediately and stored in an array, so the returned disposable
            // ends exactly the scopes that were begun, even if the source changes later.
            var suspensions = n.SelectToArray(i => i.BeginNotifySuspensionScope(propagate));
            return new DeferredAction(() => { suspensions.DisposeEach(); });
        }

        ///<summary>Begins a notify synchronization scope on each item in the collection and returns a disposable that ends them all.</summary>
        public static IDisposable BeginNotifySynchronizationScopeOnEach(this IEnumerable<INotify> n, bool propagate = false)
        {
            // Scopes are opened at once and stored in an array, so disposal ends the same set of
            // scopes.
            var suspensions = n.SelectToArray(i => i.BeginNotifySynchronizationScope(propagate));
            return new DeferredAction(() => { suspensions.DisposeEach(); });
        }

        ///<summary>Gains a reference to each item in the collection </summary>
        public static IDisposable HoldReferenceOnEach(this IReadOnlyArray<IReferenceCounter> n)
        {
            // References are taken at once and released together when the returned disposable is
            // disposed.
            var references = n.SelectToArray(i => i.HoldReference());
            return new DeferredAction(() => { references.DisposeEach(); });
        }

        ///<summary>Yields only <paramref name="item" />.</summary>
        public static IEnumerable<T> Yield<T>(this T item) { yield return item; }

        ///<summary>Appends <paramref name="elements" /> to <paramref name="t" />.</summary>
        public static IEnumerable<T> Append<T>(this IEnumerable<T> t, params T[] elements) { return t.Concat(elements); }

        ///<summary>Prepends <paramref name="elements" /> to <paramref name="t" />.</summary>
        public static IEnumerable<T> Prepend<T>(this IEnumerable<T> t, params T[] elements) { return elements.Concat(t); }

        ///<summary>Returns a new enumeration of type T with all the non-null items in <paramref name="elements"/> prepended to it.</summary>
        public static IEnumerable<T> PrependWhereNotNull<T>(this IEnumerable<T> t, params T[] elements) where T : class { return elements.WhereNotNull().Concat(t); }

        ///<summary>Filters the enumeration removing items whose IsEmpty property is true.</summary>
        public static IEnumerable<T> WhereNotEmpty<T>(this IEnumerable<T> t) where T : ICanBeEmpty { return t.Where(i => i.IsEmpty == false); }

        ///<summary>Filters the enumeration removing items that are null or whose IsEmpty property is true.</summary>
        public static IEnumerable<T> WhereNotNullOrEmpty<T>(this IEnumerable<T> t) where T : ICanBeEmpty { return t.Where(i => i != null && i.IsEmpty == false); }

        ///<summary>Filters the enumeration removing any strings that return a true value for the predicate: (string.IsNullOrWhiteSpace(i)). Returns only non-null elements of the enumeration of T.</summary>
        public static IEnumerable<string> WhereNotNullOrWhiteSpace(this IEnumerable<string> t) { return t.Where(i => !string.IsNullOrWhiteSpace(i)).WhereNotNull(); }

        ///<summary>Returns only non-null elements of the enumeration of T.</summary>
        public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> t) where T : class { return t.Where(i => i != null).Select(i => i); }

        ///<summary>Returns only non-null elements of the enumeration of T? and returns the Value of each element.</summary>
        public static IEnumerable<T> WhereHasValue<T>(this IEnumerable<T?> t) where T : struct { return t.Where(i => i != null).Select(i => i.Value); }

        ///<summary>Selects all the items in <paramref name="items"/> with <paramref name="selector"/>, using a generator function to convert each element into a TResult,
        ///and returns the results as an array. If <paramref name="items"/> is null an empty array is returned.</summary>
        public static TResult[] SelectToArray<T, TResult>(this ICollection<T> items, Func<T, TResult> selector) { return items?.Select(selector).ToArray(items.Count) ?? Array.Empty<TResult>(); }

        ///<summary>Selects all the items in <paramref name="items"/> with <paramref name="selector"/>, using a generator function to convert each element into a TResult,
        ///and returns the results as an array.</summary>
        public static TResult[] SelectToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector)
        {
            // The list grows as items arrive because the source count is not known.
            var r = new List<TResult>();
            foreach (var i in items) { r.Add(selector(i)); }
            return r.ToArray();
        }

        ///<summary>Selects only distinct items in <paramref name="items"/>.</summary>
        public static T[] SelectDistinctToArray<T>(this IEnumerable<T> items, IEqualityComparer<T> comparer = null)
        {
            // The hash set drops duplicates by the comparer, or by the default equality when no
            // comparer is given. Its Count is passed as the exact size of the result.
            var hashSet = comparer != null ? new HashSet<T>(comparer) : new HashSet<T>();
            foreach (var i in items) { hashSet.Add(i); }
            return hashSet.ToArray(hashSet.Count);
        }

        ///<summary>Selects all distinct values produced by <paramref name="selector"/> for the items in <paramref name="items"/>, using a generator function to convert each element into a TResult,
        ///and returns them as an array.</summary>
        public static TResult[] SelectDistinctToArray<T, TResult>(this IEnumerable<T> items, Func<T, TResult> selector, IEqualityComparer<TResult> comparer = null)
        {
            // Duplicates are decided on the selected values and not on the source items.
            var hashSet = comparer != null ? new HashSet<TResult>(comparer) : new HashSet<TResult>();
            foreach (var i in items) { hashSet.Add(selector(i)); }
            return hashSet.ToArray(hashSet.Count);
        }

        ///<summary>Selects a clone of each item in <paramref name="items"/> that was produced by a the Clone or DeepClone methods.</summary>
        public static T[] SelectClonesToArray<T>(this IEnumerable<T> items, bool deepCopy = false) where T : ICanClone { return items.SelectToArray(i => (T)i.Clone(deepCopy)); }

        ///<summary>Converts the specified collection of items to an array of items that implement or are assignable to TResult.</summary>
        public static TResult[] ToArrayWhereOfType<TResult>(this IEnumerable items)
        {
            var list = items.ToReadOnlyList<TResult>(true, null);
            return list as TResult[] ?? list.ToArray();
        }

        ///<summary>Converts the specified collection of items to an array of items that implement or are assignable to TResult.</summary>
        public static TResult[] ToArrayWhereOfType<TResult>(this ICollection items)
        {
            // The estimate comes from the non-generic Count. Because items that are not TResult
            // are dropped, the result is trimmed to the number of matches.
            var list = items.ToReadOnlyList<TResult>(true, items.Count);
            return list as TResult[] ?? list.ToArray();
        }

        ///<summary>Gets a value indicating whether at least one object is an instance of T</summary>
        public static bool ContainsAnyOfType<T>(this IReadOnlyArray ro) { return ro.ContainsAnyOfType(typeof(T)); }

        ///<summary>Gets a value indicating whether at least one object is an instance of T1 or T2</summary>
        public static bool ContainsAnyOfType<T1, T2>(this IReadOnlyArray ro) { return ro.ContainsAnyOfType(typeof(T1), typeof(T2)); }

        ///<summary>Gets a value indicating whether at least one object is an instance of T1, T2, or T3</summary>
        public static bool ContainsAnyOfType<T1, T2, T3>(this IReadOnlyArray ro) { return ro.ContainsAnyOfType(typeof(T1), typeof(T2), typeof(T3)); }

        public static bool IsNullOrEmpty(this IReadOnlyArray? ro) => ro is null || ro.IsEmpty;

        ///<summary>Gets a value indicating whether at least one object is of a one of the specified types</summary>
        public static bool ContainsAnyOfType(this IReadOnlyArray ro, params Type[] types)
        {
            foreach (var o in ro)
            {
                var currentType = o.GetType();
                foreach (var t in types)
                {
                    // The first item assignable to any of the listed types ends the search.
                    if (t.IsAssignableFrom(currentType))
                        return true;
                }
            }
            return false;
        }

        ///<summary>Gets a value indicating whether all the items in this collection are instances of T</summary>
        public static bool AreAllOfType<T>(this IReadOnlyArray ro)
        {
            const bool allItemsAreOfType = true;
            // An empty collection counts as not all of type T, so the result is false.
            if (ro.Count == 0) return !allItemsAreOfType;
            var requiredType = typeof(T);
            foreach (var o in ro)
            {
                var currentType = o.GetType();
                // IsAssignableFrom makes instances of derived types and implementing types count
                // as T.
                if (!requiredType.IsAssignableFrom(currentType))
                    return !allItemsAreOfType;
            }
            return allItemsAreOfType;
        }

        ///<summary>Returns the index of a specific item in an array and returns it, or -1 if it doesn't exist in the array.</summary>
        public static int IndexOf<T>(this T[] array, T item) { return Array.IndexOf(array, item); }

        ///<summary>Determines if the items array contains the target item using
        ///the specified comparison to test for equality.</summary>
        ///<param name="items">An array of items to search.</param>
        ///<param name="item">The item to find.</param>
        ///<param name="comparer">Compares the source item to the target item by returning either
        ///0 (means equal), -1 (means source is less), or +1 (means source is greater). Equality
        ///is when zero is returned.</param>
        public static bool Contains<T>(this T[] items, T item, IComparer<T> comparer) { return items.Any(i => comparer.Compare(item, i) == 0); }

        ///<summary>If the <paramref name="canCreate" /> object is not null it attempts to create an instance of T.</summary>
        ///<returns>Returns false when <paramref name="canCreate" /> is null and assigns the default of T to <paramref name="value" />.</returns>
        public static bool TryCreate<T>(this ICanCreate<T> canCreate, out T value)
        {
            // A null creator is reported through the return value, not through an exception.
            if (canCreate == null)
            {
                value = default;
                return false;
            }

            Guard.IsNotNull(canCreate, nameof(canCreate));

            value = canCreate.Create();
            return true;
        }

        ///<summary>Iterates a collection <paramref name="items" /> evaluating each one ensuring each is not null, calling the Create method,
        ///and putting the nonnull result into <paramref name="instances" />. If <paramref name="items" /> is null the returned collection
        ///is an empty <see cref="OblaRo.Collections.ReadOnlyArray{T}.Empty" />.</summary>
        public static bool TryCreateEach<T>(this IReadOnlyCollection<ICanCreate<T>> items, out IReadOnlyArray<T> instances, bool distinct = false) where T : class { return TryCreateEach(items, out instances, out _, distinct); }

        ///<summary>Iterates a collection <paramref name="items" /> evaluating each one ensuring each is not null, calling the Create method,
        ///and putting the nonnull result into <paramref name="instances" />. If <paramref name="items" /> is null the returned collection
        ///is an empty <see cref="OblaRo.Collections.ReadOnlyArray{T}.Empty" />. <paramref name="failureCount" /> is the number of instances
        ///that were not created successfully.</summary>
        public static bool TryCreateEach<T>(this IReadOnlyCollection<ICanCreate<T>> items, out IReadOnlyArray<T> instances, out int failureCount, bool distinct)
        {
            failureCount = 0;
            if (items == null)
            {
                // A null source gives an empty result and false. failureCount stays 0.
                instances = ReadOnlyArray<T>.Empty;
                return false;
            }

            var instancesList = new List<T>();
            foreach (var i in items)
            {
                // A null entry or a failed creation is counted in failureCount and skipped, so it
                // never stops the loop.
                if (!i.TryCreate(out var c))
                {
                    failureCount++;
                    continue;
                }

                Guard.IsNotNull(c, nameof(i));
                instancesList.Add(c);
            }
            // Distinct uses the default equality of T. The method reports success only when at
            // least one instance was created.
            instances = distinct ? instancesList.Distinct().ToReadOnly() : instancesList.AsReadOnlyArray();
            return instances.Count > 0;
        }

        ///<summary>Determines if the enumeration is increasing in integral steps each time, from its starting value.</summary>
        public static bool IsSequential(this IReadOnlyList<int> a)
        {
            if (a == null) return false;

            // An empty list or a single element counts as sequential. Otherwise each element must be exactly one
            // more than the one before it. For example, [3, 4, 5] is true and [3, 5] is false.
            return a.Count <= 1 ? true : Enumerable.Range(1, a.Count - 1).All(i => a[i] - 1 == a[i - 1]);
        }

        ///<summary>Efficiently copies the items in the collection to an array.</summary>
        public static void CopyTo<T>(this IReadOnlyList<T> t, T[] array, int index)
        {
            // IList<T> and ICollection<T> copy in bulk. Other lists are copied one element at a
            // time, starting at index in the target array.
            if (t is IList<T> list)
            {
                list.CopyTo(array, index);
                return;
            }

            if (t is ICollection<T> collection)
            {
                collection.CopyTo(array, index);
                return;
            }

            // Slow way
            for (int i = 0; i < t.Count; i++) { array[index + i] = t[i]; }
        }

        ///<summary>Determines the index of an item in a list.</summary>
        ///<returns>-1 if <paramref name="item" /> is not a member of <paramref name="t" />.</returns>
        public static int IndexOf<T>(this IReadOnlyList<T> t, T item) { return t.IndexOf(item, null); }

        ///<summary>Determines the index of an item in a list.</summary>
        ///<returns>-1 if <paramref name="item" /> is not a member of <paramref name="t" />.</returns>
        public static int IndexOf<T>(this IReadOnlyList<T> t, T item, IEqualityComparer<T> comparer)
        {
            // The list's own IndexOf is used only when no comparer is given, because it applies
            // the default equality.
            if (t is IList<T> list && comparer == null)
                return list.IndexOf(item);

            if (comparer == null)
                comparer = EqualityComparer<T>.Default;

            int i = 0;
            foreach (var v in t)
            {
                if (comparer.Equals(v, item)) return i;
                i++;
            }

            return -1;
        }

        ///<summary>Splits a enumerable collection into batches of items of the specified size <paramref name="size" />.</summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size)
        {
            T[] bucket = null;
            var count = 0;

            foreach (var item in source)
            {
                // The bucket is allocated only when an item arrives. An empty source yields no
                // batches, not one empty batch.
                bucket ??= new T[size];
                bucket[count++] = item;

                // Each full bucket is yielded as its own array. The bucket reference is then
                // cleared, so a batch the caller keeps is never overwritten by later items.
                if (count == size)
                {
                    yield return bucket;
                    bucket = null;
                    count = 0;
                }
            }

            // Return the last bucket with all remaining elements
            if (bucket != null && count > 0)
            {
                // The final partial bucket is cut down to its real count. For example, 7 items
                // with size 3 give batches of 3, 3 and 1.
                yield return bucket.Take(count).ToArray();
            }
        }
    }
}
