/*
 * List helpers: a sort that reports which items moved, bulk removal, order-preserving
 * de-duplication, and an in-place quickselect (NthOrderStatistic, with Median on top) built from
 * Partition and Swap. Sort, the Dedupe methods and NthOrderStatistic reorder or rewrite the list
 * passed in.
 */
using OblaRo.Comparers;
using OblaRo.Collections;

namespace OblaRo.Extensions;

public static class ListExtensions
{
    public static void Sort<T>(this List<T> list, Comparison<T> sort, out IReadOnlyArray<ItemChange<T>> changes)
    {
        changes = ReadOnlyArray<ItemChange<T>>.Empty;
        // A null list, a null comparison, or one or zero items leaves the list untouched and
        // reports no changes.
        if (list is null || list.Count <= 1 || sort is null)
        {
            return;
        }

        // Each item is wrapped by ItemChange.Add with its original index, so its position after
        // the sort can be compared with where it started.
        var withAdded = list.Select((v, i) => ItemChange.Add(v, i)).ToList();
        withAdded.Sort((x, y) => sort(x.Item, y.Item));

        list.Clear();
        list.AddRange(withAdded.Select(i => i.Item));

        // Only items whose new index i differs from CurrentIndex produce a change; the rest map to
        // null and are filtered out. Example: [c,a,b] sorts to [a,b,c], and all three items are
        // reported.
        changes = withAdded.Select((v, i) => i == v.CurrentIndex ? null : v.ChangeIndex(i, false)).WhereNotNull().ToReadOnly<ItemChange<T>>();
    }

    /// <summary>
    /// Returns the total number removed. Example: c = [x,x,y] with toRemove = [x] removes 2, or 1
    /// when onlyRemoveFirstOfEach is set; duplicates in toRemove each attempt another removal.
    /// </summary>
    public static int RemoveEach<T>(this ICollection<T> c, IEnumerable<T> toRemove, bool onlyRemoveFirstOfEach = false)
    {
        var count = 0;
        foreach (var item in toRemove)
        {
            if (c.Remove(item))
            {
                count++;
            }

            if (onlyRemoveFirstOfEach)
            {
                continue;
            }

            while (c.Remove(item))
            {
                count++;
            }
        }

        return count;
    }

    public static void DedupeByEquivalence<T>(this List<T> list)
    {
        // ToArray runs the lazy Distinct before Clear empties its source. The first occurrence of
        // each value is kept, in original order.
        var distinct = list.Distinct(EquivalenceComparer<T>.Default).ToArray();
        list.Clear();
        list.AddRange(distinct);
    }

    public static void Dedupe<T>(this List<T> list, IEqualityComparer<T>? comparer = null)
    {
        var distinct = list.Distinct(comparer ?? EqualityComparer<T>.Default).ToArray();
        list.Clear();
        list.AddRange(distinct);
    }

    public static void Dedupe<T>(this List<T> list, Comparison<T> comparison)
        where T : class => Dedupe(list, new DelegatedEqualityComparer<T>(comparison));

    /// <summary>
    /// Lomuto partition: values less than or equal to the pivot end up left of the returned index,
    /// and the pivot sits at that index.
    /// </summary>
    private static int Partition<T>(this IList<T> list, int start, int end, Random? rnd = null)
        where T : IComparable<T>
    {
        if (rnd is not null)
        {
            // With rnd, a random element from start to end inclusive becomes the pivot by being
            // swapped to end.
            list.Swap(end, rnd.Next(start, end + 1));
        }

        var pivot = list[end];
        var lowerIndex = start - 1;

        for (var upperIndex = start; upperIndex < end; upperIndex++)
        {
            if (list[upperIndex].CompareTo(pivot) <= 0)
            {
                list.Swap(upperIndex, ++lowerIndex);
            }
        }

        list.Swap(end, ++lowerIndex);
        return lowerIndex;
    }

    public static T NthOrderStatistic<T>(this IList<T> list, int n, Random? rnd = null)
        where T : IComparable<T>
        => NthOrderStatistic(list, n, 0, list.Count - 1, rnd);

    /// <summary>
    /// <paramref name="list"/> will be reordered as a side effect.
    /// </summary>
    private static T NthOrderStatistic<T>(this IList<T> list, int n, int start, int end, Random? rnd)
        where T : IComparable<T>
    {
        // Quickselect with a zero-based n: each pass partitions, then keeps only the side that
        // holds index n, until the pivot lands on n.
        while (true)
        {
            var pivotIndex = list.Partition(start, end, rnd);
            if (pivotIndex == n)
            {
                return list[pivotIndex];
            }

            if (n < pivotIndex)
            {
                end = pivotIndex - 1;
            }
            else
            {
                start = pivotIndex + 1;
            }
        }
    }

    public static void Swap<T>(this IList<T> list, int i, int j)
    {
        if (i == j)
        {
            return;
        }

        var tmp = list[i];
        list[i] = list[j];
        list[j] = tmp;
    }

    /// <summary>
    /// For an even count this picks the lower middle. Example: 4 items give index (4-1)/2 = 1, the
    /// second smallest.
    /// </summary>
    public static T Median<T>(this IList<T> list)
        where T : IComparable<T> => list.NthOrderStatistic((list.Count - 1) / 2);
}
