namespace OblaRo.Media.Timelines;

/// <summary>
/// Sound on the timeline: its source, heard over <see cref="Lifetime"/> at <see cref="Gain"/>.
/// </summary>
public sealed record AudioElement
{
    public required MediaSource Source { get; init; }

    /// <summary>When the sound plays, in output time.</summary>
    public required TimeRange Lifetime { get; init; }

    /// <summary>The volume factor; 1 plays the source as it is.</summary>
    public Property<float> Gain { get; init; } = 1f;
}
