using System;
using System.Collections.Generic;
using System.Linq;

namespace OblaRo.Comparers;

/// <summary>
///     Compares two records with barcodes based on the contents of the string values.
/// </summary>
public class BarcodeComparerBase : StringPartialMatchComparerBase, IEqualityComparer<string>
{
    /// <summary>
    ///     Constructor.
    /// </summary>
    public BarcodeComparerBase()
        : base(PartialMatchCriteria.XBeginsWithY)
    {
    }

    /// <summary>
    /// Groupings are compared pairwise, and the first unequal pair decides.
    /// </summary>
    public override int Compare(string x, string y)
    {
        var xParts = BarcodeHelper.GetAlphanumericGroupings(x);
        var yParts = BarcodeHelper.GetAlphanumericGroupings(y);

        for (int xi = 0, yi = 0; xi < xParts.Count && yi < yParts.Count; xi++, yi++)
        {
            var xPart = xParts[xi];
            var yPart = yParts[yi];

            var partialResult = BarcodeHelper.CompareAlphanumericGrouping(xPart, yPart);
            if (partialResult != 0)
            {
                return partialResult;
            }
        }

        // If one barcode has more parts, the one with fewer parts sorts first
        if (xParts.Count != yParts.Count)
        {
            // With equal leading groupings, fewer groupings sort first: 2 groupings sort before 3.
            return Comparer<int>.Default.Compare(xParts.Count, yParts.Count);
        }

        // Barcodes are equal
        return 0;
    }

    /// <summary>
    /// Equality follows Compare, so it must stay consistent with GetHashCode below.
    /// </summary>
    public bool Equals(string x, string y)
    {
        return Compare(x, y) == 0;
    }

    public int GetHashCode(string x)
    {
        // Hashes the cleaned barcode so that values Compare treats as equal can share a hash; null
        // hashes to 0.
        var hash = BarcodeHelper.CleanBarcode(x, true, false)?.GetHashCode();
        return hash ?? 0;
    }
}
