/*
 * Three barcode part categories; Digit is zero, so it is the default value.
 */
namespace OblaRo
{
    public enum BarcodePart
    {
        Digit,
        Separator,
        Other
    }
}
