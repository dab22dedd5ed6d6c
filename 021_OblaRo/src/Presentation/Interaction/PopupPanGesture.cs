using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag over a callout popup that moves the callout's source region over the page, together
/// with its veil and source overlay.
/// </summary>
internal sealed class PopupPanGesture
{
    public required Id<Visual> SourceId { get; init; }

    public Id<Visual>? VeilId { get; init; }

    public Id<Visual>? SourceOverlayId { get; init; }

    public required Geometry OriginalSource { get; init; }

    public Geometry? OriginalVeil { get; init; }

    /// <summary>The page bounds the source must stay inside.</summary>
    public required Extent PageBounds { get; init; }

    /// <summary>Source units per popup-surface unit, on each axis.</summary>
    public required Vector SurfaceToSourceScale { get; init; }

    public Vector AccumulatedSurfaceDelta { get; set; }

    public Point LastPosition { get; set; }
}
