using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A move or resize of several selected visuals at once, done in surface space.
/// </summary>
internal sealed record GroupDrag(Extent OriginalSurfaceBounds, ImmutableArray<GroupDrag.Member> Members)
{
    /// <summary>
    /// One selected visual, with the geometry it had when the drag began and the transforms between
    /// its local space and the surface.
    /// </summary>
    public sealed record Member(Id<Visual> Id, Geometry OriginalGeometry, Matrix LocalToSurface, Matrix SurfaceToLocal);
}
