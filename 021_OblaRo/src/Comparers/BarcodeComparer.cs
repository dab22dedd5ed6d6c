namespace OblaRo.Comparers;

/// <summary>
///     Compares two records with barcodes based on the <b>full</b> contents of the barcode.
/// </summary>
public class BarcodeComparer : BarcodeComparerBase
{
    /// <summary>
    ///     Default instance of <see cref="BarcodeComparer"/>.
    /// </summary>
    public static BarcodeComparer Default { get; } = new BarcodeComparer();

    /// <summary>
    ///     Constructor.
    /// </summary>
    public BarcodeComparer()
    {
    }
}
