using System.Linq;

namespace OblaRo.Comparers;

/// <summary>
///     Compares two records with barcodes based on the <b>first</b> level in the barcode's contents.
/// </summary>
public class IdComparer : BarcodeComparerBase
{
    /// <summary>
    ///     Default instance of <see cref="IdComparer"/>.
    /// </summary>
    public static IdComparer Default { get; } = new IdComparer();

    /// <summary>
    ///     Constructor.
    /// </summary>
    public IdComparer()
    {
    }

    /// <summary>
    /// Orders by the first barcode level only, so ids that differ only in later levels compare
    /// equal.
    /// </summary>
    public override int Compare(string x, string y)
    {
        if (x is null || y is null)
        {
            // Null values skip splitting and use the base ordering unchanged.
            return base.Compare(x, y);
        }

        // Extract L1 barcodes from the input strings.
        x = BarcodeHelper.SplitBarcode(x, 4, 1).FirstOrDefault();
        // If the split yields nothing, FirstOrDefault gives null, which the base comparison then
        // handles.
        y = BarcodeHelper.SplitBarcode(y, 4, 1).FirstOrDefault();

        return base.Compare(x, y);
    }
}
