using System.Collections.Immutable;

namespace OblaRo.Graphics.Animation;

/// <summary>
/// Events on one clock, sorted by position.
/// </summary>
public sealed record Track
{
    public SemanticKey Clock { get; init; } = ClockKeys.Timeline;

    public ImmutableArray<TrackEvent> Events { get; init; } = ImmutableArray<TrackEvent>.Empty;
}
