using System.Collections.Immutable;

namespace OblaRo.Media.Timelines;

/// <summary>
/// What one rendered piece of video holds: pictures and sounds placed in time on a canvas.
/// </summary>
public sealed record Timeline
{
    public required RenderCanvas Canvas { get; init; }

    public required TimeSpan Duration { get; init; }

    public ImmutableArray<VisualElement> VisualElements { get; init; } = [];

    public ImmutableArray<AudioElement> AudioElements { get; init; } = [];

    /// <summary>A wipe away from the previous piece's last picture, at the start.</summary>
    public TimelineWipe? EntranceWipe { get; init; }

    /// <summary>The canvas colour beneath everything, as 0xRRGGBB; 0 is black.</summary>
    public uint BackgroundRgb { get; init; }

    /// <summary>
    /// How far after the start the first frame falls, so the piece lands on the programme's frame
    /// grid.
    /// </summary>
    public TimeSpan FramePhase { get; init; }

    /// <summary>The frames to render; null counts them from the duration.</summary>
    public long? FrameCount { get; init; }
}
