using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// Rotation of media content inside its visual. A content turned a quarter turn either way is
/// "tipped": its box is the transpose of its unrotated box.
/// </summary>
public static class ContentRotation
{
    /// <summary>
    /// The rotation of the visual's content brush, or zero for any other fill.
    /// </summary>
    public static Angle GetRotation(Visual visual) =>
        visual.Style.Fill is Brush.Content content ? content.Rotation : Angle.Zero;

    public static bool IsTipped(Angle rotation) => rotation.IsTransposed;

    /// <summary>
    /// The box turned a quarter turn: width and height swap, and it keeps its top-left, as a fit
    /// layout reads a box from its size.
    /// </summary>
    public static Extent TipBounds(Extent bounds) => new(bounds.Left, bounds.Top, bounds.Height, bounds.Width);
}
