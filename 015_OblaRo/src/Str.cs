namespace OblaRo;

/// <summary>
/// Contains various values and convenience objects for use when formatting text components used in constructing complex <see langword="string"/> values.
/// </summary>
public static class Str
{
    /// <summary>
    /// A string representing a new line.
    /// </summary>
    public static readonly string Nl = Environment.NewLine;

    /// <summary>
    /// A string representing two new lines.
    /// </summary>
    public static readonly string Nl2 = Nl + Nl;
}
