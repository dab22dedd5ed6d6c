using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A drag along the timeline band that pans its visible range.
/// </summary>
internal sealed class TimelinePanGesture
{
    public required Matrix SurfaceToLocal { get; init; }

    public Point LastPosition { get; set; }

    /// <summary>Set once the drag has moved the band; a drag that never moved commits nothing.</summary>
    public bool Moved { get; set; }
}
