using System.Collections.Generic;

using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
///     Compares two media ids by sort id, level and the barcode ids of each level.
/// </summary>
public class MediaIdComparer : IEqualityComparer<MediaId>, IComparer<MediaId>
{
    public static MediaIdComparer Default { get; } = new MediaIdComparer();

    /// <summary>
    ///     Compares the current instance with another object of the same type and returns an integer that indicates
    ///     whether the current instance precedes, follows, or occurs in the same position in the sort order as the
    ///     other object.
    /// </summary>
    /// <param name="x">
    ///     The first object to compare.
    /// </param>
    /// <param name="y">
    ///     The second object to compare.
    /// </param>
    /// <returns>
    ///     A value that indicates the relative order of the objects being compared.
    /// </returns>
    public int Compare(MediaId x, MediaId y)
    {
        // First, compare the sort id, then the level.
        var result = string.Compare(x.SortId, y.SortId);
        if (result != 0)
        {
            return result;
        }

        result = Comparer<int>.Default.Compare(x.Level, y.Level);
        if (result != 0)
        {
            return result;
        }

        // Levels are equal at this point, so only ids up to the shared level are compared, and
        // higher-level ids never affect order.
        if (x.Level >= 2)
        {
            result = Comparer<int>.Default.Compare(x.L2BarcodeId, y.L2BarcodeId);
            if (result != 0)
            {
                return result;
            }

            if (x.Level >= 3)
            {
                // For example, two level-3 ids with the same sort id and L2 id, and L3 ids 5 and
                // 7, give -1.
                result = Comparer<int>.Default.Compare(x.L3BarcodeId, y.L3BarcodeId);
                if (result != 0)
                {
                    return result;
                }

                if (x.Level >= 4)
                {
                    result = Comparer<int>.Default.Compare(x.L4BarcodeId, y.L4BarcodeId);
                    if (result != 0)
                    {
                        return result;
                    }
                }
            }
        }
        return 0;
    }

    public bool Equals(MediaId x, MediaId y)
    {
        return Compare(x, y) == 0;
    }

    public int GetHashCode(MediaId x)
    {
        // Hashing uses MediaId's own GetHashCode rather than the fields Compare reads.
        return x.GetHashCode();
    }
}
