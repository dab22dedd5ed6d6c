namespace OblaRo.Graphics.Composition;

/// <summary>
/// Determines playback duration of a scene — either fixed (user sets duration)
/// or media-driven (video's natural length).
/// </summary>
public abstract record SceneClock(TimeSpan Duration)
{
    /// <summary>
    /// Fixed duration: user sets how long the scene plays.
    /// </summary>
    public sealed record Fixed(TimeSpan Duration) : SceneClock(Duration);

    /// <summary>
    /// Media-driven duration: clock ticks at video rate, driving
    /// keyframed animations. <see cref="EndPosition"/> ends early.
    /// </summary>
    public sealed record Media(
        TimeSpan Duration,
        TimeSpan? EndPosition = null) : SceneClock(Duration);
}
