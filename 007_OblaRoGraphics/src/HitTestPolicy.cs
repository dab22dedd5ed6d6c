namespace OblaRo.Graphics;

/// <summary>
/// What area of a visual answers a hit test.
/// </summary>
public enum HitTestPolicy
{
    /// <summary>The visual's own (hit) geometry, drawn with its style.</summary>
    None,
    /// <summary>The whole laid-out bounds of the visual.</summary>
    LayoutBounds,
}
