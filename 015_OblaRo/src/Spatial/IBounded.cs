namespace OblaRo.Spatial;

/// <summary>
/// Represents a 2D axis aligned rectangular region.
/// </summary>
public interface IBounded
{
    //----------------------------------------------------------
    // Properties
    //

    /// <summary>
    /// Gets the top bound.
    /// </summary>
    float Top { get; }

    /// <summary>
    /// Gets the bottom bound.
    /// </summary>
    float Bottom { get; }

    /// <summary>
    /// Gets the left bound.
    /// </summary>
    float Left { get; }

    /// <summary>
    /// Gets the right bound.
    /// </summary>
    float Right { get; }

    /// <summary>
    /// Gets the size.
    /// </summary>
    Size Size { get; }

    /// <summary>
    /// Gets the point in the center.
    /// </summary>
    Point Center { get; }

    /// <summary>
    /// Gets the point at the top-left corner.
    /// </summary>
    Point TopLeft { get; }

    /// <summary>
    /// Gets the point at the top-right corner.
    /// </summary>
    Point TopRight { get; }

    /// <summary>
    /// Gets the point at the bottom-left corner.
    /// </summary>
    Point BottomLeft { get; }

    /// <summary>
    /// Gets the point at the bottom-right corner.
    /// </summary>
    Point BottomRight { get; }

    /// <summary>
    /// Gets the bounds.
    /// </summary>
    Extent Bounds { get; }

    /// <summary>
    /// Gets a value indicating whether both dimensions of size are zero or negative.
    /// </summary>
    bool IsEmpty { get; }
}
