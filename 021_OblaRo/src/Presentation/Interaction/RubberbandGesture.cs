using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A rectangle dragged out from the press point to the pointer.
/// </summary>
internal sealed class RubberbandGesture(Point anchor)
{
    /// <summary>The press point; it stays fixed for the whole drag.</summary>
    public Point Anchor { get; } = anchor;

    /// <summary>The free corner, following the pointer.</summary>
    public Point Current { get; set; } = anchor;

    /// <summary>The rectangle spanned by the two corners, whichever way the drag went.</summary>
    public Extent Bounds => Extent.GetBounds([Anchor, Current]);

    /// <summary>True until the drag spans some width and some height.</summary>
    public bool IsEmpty => Bounds.Width <= 0f || Bounds.Height <= 0f;
}
