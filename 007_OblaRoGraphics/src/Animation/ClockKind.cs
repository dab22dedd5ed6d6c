namespace OblaRo.Graphics.Animation;

/// <summary>
/// The role a clock plays in a host.
/// </summary>
public enum ClockKind
{
    /// <summary>Follows one media item's playback.</summary>
    Media,
    /// <summary>The composition's timeline.</summary>
    Timeline,
    /// <summary>The current cue's local time.</summary>
    Cue,
    /// <summary>Runs from the host's start and never pauses; drives interface motion.</summary>
    Session,
    /// <summary>Runs one animation once it is armed.</summary>
    OneShot,
}
