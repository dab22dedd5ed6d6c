using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// A region given in normalized units, 0..1 on each axis of the area it applies to.
/// </summary>
public sealed record Viewport(Extent NormalizedViewBounds)
{
    /// <summary>The whole area.</summary>
    public static Viewport Full { get; } = new(new Extent(0f, 0f, 1f, 1f));

    /// <summary>Whether the region spans the whole height.</summary>
    public bool IsFullHeight => NormalizedViewBounds.Height.IsEquivalent(1);
}
