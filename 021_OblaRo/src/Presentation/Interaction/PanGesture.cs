using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag that pans a zoomed page's fit range over the page; the drag is kept in surface units.
/// </summary>
internal sealed class PanGesture
{
    public required Id<Visual> Target { get; init; }

    /// <summary>The fit the page had when the pan began.</summary>
    public required Layout.Fit OriginalFit { get; init; }

    /// <summary>The clipping mask the page had when the pan began.</summary>
    public required Geometry OriginalMask { get; init; }

    /// <summary>The size of the whole page in the visual's local units.</summary>
    public required Size PageSize { get; init; }

    public required Matrix SurfaceToLocal { get; init; }

    public Vector AccumulatedSurfaceDelta { get; set; }

    public Point LastPosition { get; set; }
}
