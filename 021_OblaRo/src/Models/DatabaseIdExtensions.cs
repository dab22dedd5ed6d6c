using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace OblaRo.Models;

public static class DatabaseIdExtensions
{
    public static IReadOnlyArray<DatabaseId> ToDatabaseIds(this IReadOnlyList<IRecord> records) =>
            records.SelectToReadOnly(r => r.DatabaseId);

    public static bool IsScene(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsSceneType();

    public static bool IsScript(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsScriptType();

    public static bool IsMedia(this DatabaseId databaseId, MediaType mediaType) => databaseId.TryGetMediaType(out var dest) && dest == mediaType;

    public static bool IsMedia(this DatabaseId databaseId) => databaseId.TryGetMediaType(out _);

    public static bool IsL1Media(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsL1MediaType();

    public static bool IsL2Media(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsL2MediaType();

    public static bool IsL3Media(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsL3MediaType();

    public static bool IsL4Media(this DatabaseId databaseId) => databaseId.TryGetMediaType(out var mediaType) && mediaType.IsL4MediaType();

    public static bool Is<TRecord>(this DatabaseId databaseId)
        where TRecord : class, IRecord =>
        databaseId.RecordType != null && typeof(TRecord).IsAssignableFrom(databaseId.RecordType);

    /// <summary>
    /// IsAssignableFrom returns false for a null type, so an empty ID is never a notebook.
    /// </summary>
    public static bool IsNotebook(this DatabaseId databaseId) => typeof(Notebook).IsAssignableFrom(databaseId.RootType);

    public static bool TryGetMediaType(this DatabaseId databaseId, out MediaType mediaType)
    {
        // RecordType is null for empty IDs and for non-media IDs below the root.
        mediaType = MediaRecord.GetMediaType(databaseId.RecordType);
        return mediaType != MediaType.None;
    }

    public static bool HasLimit(this DatabaseId databaseId) =>
        databaseId.TryGetMediaType(out var mediaType) && mediaType.EqualsAny(
            MediaType.L2Transcript, MediaType.L3Transcript, MediaType.L4Transcript, MediaType.RealTime);

    public static bool HasFile(this DatabaseId databaseId) => typeof(IRecordWithFile).IsAssignableFrom(databaseId.RecordType);

    public static DatabaseId FindRoot(this DatabaseId databaseId)
    {
        // Each step rebuilds the parent; an empty input is returned unchanged.
        while (!databaseId.Parent.IsEmpty)
        {
            databaseId = databaseId.Parent;
        }

        return databaseId;
    }

    /// <summary>
    /// Removes <see cref="DatabaseId"/> entries that are descendants of a media
    /// item that exists in the list as well.
    /// 
    /// For example, an <see cref="L2MediaAttributes"/> item be removed
    /// if its <see cref="L2MediaAttributes.Parent"/> exists in the input list.
    ///
    /// The result after this method is called is that only the highest-leveled
    /// items are in the list, and their descendants retrievable if needed.
    /// </summary>
    /// <param name="mediaIds">The <see cref="DatabaseId"/> items.</param>
    /// <returns>A new <see cref="List{T}"/> instance with children removed.</returns>
    public static List<DatabaseId> ExceptDescendantMedia(this IReadOnlyList<DatabaseId> mediaIds)
    {
        var l1Keys = new List<int>();
        var l2Keys = new List<int>();
        var l3Keys = new List<int>();

        // Result List
        var list = new List<DatabaseId>(mediaIds.Count);

        // Extract Primary Keys for derived classes in order to search later
        foreach (var id in mediaIds)
        {
            if (id.IsEmpty || !id.IsMedia()) continue;

            // Depth stands for media level: Count 1 is L1, Count 2 is L2, Count 3 is L3.
            switch (id.Count)
            {
                case 1: 
                    l1Keys.Add(id.PrimaryKey); 
                    list.Add(id); // L1 items don't have ancestors
                    break;
                case 2: 
                    l2Keys.Add(id.PrimaryKey); 
                    break;
                case 3: 
                    l3Keys.Add(id.PrimaryKey); 
                    break;
            }
        }

        // sort to enable binary search
        l1Keys.Sort();
        l2Keys.Sort();
        l3Keys.Sort();

        // Exclude descendant media if parents exist in the search 
        foreach (var id in mediaIds)
        {
            if (id.IsEmpty || !id.IsMedia() || id.IsL1Media())
                continue;

            // Only the immediate parent is looked up, by primary key alone, so an item whose
            // grandparent is listed but whose parent is not is kept; depths above 4 match no
            // clause and are dropped.
            if ( id.Count == 2 && l1Keys.BinarySearch(id.AncestorPrimaryKeys[id.AncestorPrimaryKeys.Count - 1]) < 0 ||
                 id.Count == 3 && l2Keys.BinarySearch(id.AncestorPrimaryKeys[id.AncestorPrimaryKeys.Count - 1]) < 0 ||
                 id.Count == 4 && l3Keys.BinarySearch(id.AncestorPrimaryKeys[id.AncestorPrimaryKeys.Count - 1]) < 0 )
            {
                list.Add( id );
            }
        }

        return list;
    }

    /// <summary>
    /// Converts the collection to an enumeration of ranges if the percentage of ranged values to unranged
    /// values is lower than the <paramref name="returnFalseIfUnrangedValuePercent"/> parameter value
    /// and the source collection count is greater than the <paramref name="returnFalseIfCountLessThanOrEqualTo"/> parameter count.
    /// </summary>
    public static bool TryGetRanges(this IReadOnlyList<DatabaseId> values, out IReadOnlyList<DatabaseIdRange> ranges, int returnFalseIfCountLessThanOrEqualTo = 25, float returnFalseIfUnrangedValuePercent = 0.5F)
    {
        // Any empty ID, or a list no longer than the threshold (25 by default), skips ranging
        // entirely.
        if (values.Any(v => v.IsEmpty || (values.Count <= returnFalseIfCountLessThanOrEqualTo) ))
        {
            ranges = Array.Empty<DatabaseIdRange>();
            return false;
        }

        ranges = values.ToList().ToRanges();
        // For example, 100 IDs that yield 60 ranges exceed 50 and return false, while 40 ranges
        // return true.
        if (ranges.Count > (values.Count * returnFalseIfUnrangedValuePercent))
        {
            // the number of search lookups will be less in order(n) with the sql query this is
            // generating than the number of searchable records with O(log n)
            return false;
        }

        return true;
    }

    public static List<DatabaseIdRange> ToRanges(this IReadOnlyList<DatabaseId> ids)
    {
        if (ids.Count == 0)
        {
            return new List<DatabaseIdRange>();
        }

        // Sorting uses DatabaseId.CompareTo, and Distinct removes duplicates through Equals and
        // GetHashCode.
        var sorted = ids.Order().Distinct().ToArray();
        var start = sorted[0];
        if (sorted.Length == 1)
        {
            return [ new DatabaseIdRange(start, start) ];
        }

        var list = new List<DatabaseIdRange>();
        for (var i = 0; i < sorted.Length; i++)
        {
            // At the last index next equals current, and the i == sorted.Length - 1 check closes
            // the final range.
            var next = sorted[Math.Min(i + 1, sorted.Length - 1)];
            var current = sorted[i];
            // A run breaks on a key gap or a change of parent, e.g. 7.1, 7.2, 7.3, 7.5 give
            // 7.1–7.3 and 7.5–7.5.
            if (next.PrimaryKey != current.PrimaryKey + 1 || next.Parent != current.Parent || i == sorted.Length - 1)
            {
                list.Add(new DatabaseIdRange(start, current));
                start = next;
            }
        }
        return list;
    }
}
