namespace OblaRo.Drawing;

/// <summary>
/// The numeric values are explicit, so persisted or compared integers stay stable; keep NotSplit at
/// zero as the default.
/// </summary>
public enum SplitScreenMode
{
    /// <summary>
    /// No split area is defined.
    /// </summary>
    NotSplit = 0,

    /// <summary>
    /// Splits drawing content across two horizontal segments.
    /// </summary>
    SplitHorizontal = 1,

    /// <summary>
    /// Splits drawing content across two vertical segments.
    /// </summary>
    SplitVertical = 2
}
