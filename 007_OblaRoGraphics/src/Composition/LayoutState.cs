/*
 * Pairs a visual's geometry bounds with whether it may be laid out. Default is empty and not
 * allowed.
 */
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

public sealed record LayoutState
{
    public required Extent GeometryBounds { get; init; }
    public required bool CanLayout { get; init; }
    public static LayoutState Default { get; } = new LayoutState
    {
        GeometryBounds = default,
        CanLayout = false,
    };
}
