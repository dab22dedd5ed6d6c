using OblaRo.Graphics;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A region dragged over one media visual; what it does is decided on release.
/// </summary>
internal sealed class ZoomGesture
{
    public required RubberbandGesture Rubberband { get; init; }

    public required Id<Visual> Target { get; init; }

    public RegionOutcome Outcome { get; init; } = RegionOutcome.Zoom;
}
