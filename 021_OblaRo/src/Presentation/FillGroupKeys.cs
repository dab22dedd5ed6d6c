using OblaRo.Graphics;
using static OblaRo.Graphics.Brush;

namespace OblaRo.Presentation;

/// <summary>
/// Canonical <see cref="SolidColor.Group"/> keys for runtime-driven fills.
/// </summary>
public static class FillGroupKeys
{
    /// <summary>
    /// Fill targeted by composite colour rules.
    /// </summary>
    public const string Composite = "composite";

    /// <summary>
    /// Marks a plain SolidColor fill as composite-driven. Fills that already
    /// carry a group, stencil blends and stroked styles are returned unchanged.
    /// </summary>
    public static Style WithComposite(Style style)
    {
        // Only an ungrouped solid fill is marked, so a group set elsewhere is never overwritten.
        if (style.Fill is not SolidColor { Group: null } fill
            || style.BlendMode == BlendMode.DstIn
            || style.HasStroke)
            return style;

        // A with-expression copies the style and fill, so the caller's style stays as it was.
        return style with { Fill = fill with { Group = Composite } };
    }
}
