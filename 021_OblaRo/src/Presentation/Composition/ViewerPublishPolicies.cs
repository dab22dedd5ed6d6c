using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Whether what the viewer saw is carried across the change to the next content, and
/// how, read off the viewer's own clocks.
/// </summary>
public static class ViewerPublishPolicies
{
    /// <summary>
    /// Whether what the viewer was watching was playing: its primary media's clock, else
    /// the cue's.
    /// </summary>
    public static bool IsPlaying(ClockSnapshot viewerClocks) =>
        viewerClocks.PrimaryMedia?.IsRunning ?? viewerClocks.Cue?.IsRunning ?? false;

    /// <summary>
    /// Whether an item arriving runs: true when the viewer was playing, otherwise no
    /// preference (null).
    /// </summary>
    public static bool? RunPlaysOnArrival(bool wasPlaying) =>
        wasPlaying ? true : null;

    /// <summary>
    /// Whether an incoming video item runs when it lands: a video that was playing
    /// plays on; otherwise the call's own choice decides, unless the clock's media is
    /// already at its end. A video not loaded has no clock and the call's own value goes.
    /// </summary>
    public static bool PlaysOnArrival(
        PlaybackClockInfo? viewerClock,
        bool beginPlaybackWhenPresenting) =>
        viewerClock switch
        {
            // No clock: the call's own choice is the whole answer.
            null => beginPlaybackWhenPresenting,
            _ when viewerClock.IsRunning => true,
            _ when beginPlaybackWhenPresenting && HasReachedEnd(viewerClock) is false => true,
            _ => false
        };

    /// <summary>
    /// Whether a clock's media is at its end: the engine's flag OR a position within the
    /// end tolerance of the item's effective span. No duration at all: no way to say, so no.
    /// </summary>
    public static bool HasReachedEnd(PlaybackClockInfo clock)
    {
        // The engine's own end flag settles the question before any position arithmetic is done.
        if (clock.HasReachedEnd)
        {
            return true;
        }

        // The effective span is the playback range, or else the duration.
        TimeSpan? end = clock.PlaybackRange?.End ?? clock.Duration;

        // A zero or missing span would leave nothing to measure against, so that case falls
        // through to "not at the end".
        if (end is { } span && span > TimeSpan.Zero)
        {
            // With a 10 s span, any position from 10 s minus the end tolerance onward counts as
            // the end.
            return clock.Position >= span - PlaylistOrchestrator.EndTolerance;
        }

        return false;
    }
}
