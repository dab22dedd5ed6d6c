namespace OblaRo.Drawing.Animation;

/// <summary>
/// Defines the observable state snapshot used by timeline controllers and related consumers.
/// </summary>
public interface IPlaybackState
{
    #region Properties

    /// <summary>
    /// Gets the timeline-defined range associated with the current state.
    /// </summary>
    TimeRange? CueRange { get; }

    /// <summary>
    /// Gets the time position associated with the current state.
    /// </summary>
    TimeSpan? LastKnownPosition { get; }

    /// <summary>
    /// Gets the mutually exclusive timeline state represented by this snapshot.
    /// </summary>
    TimelineState TimelineState { get; }

    /// <summary>
    /// Gets a value indicating whether the timeline has completed its initialization sequence.
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Gets a value indicating whether the timeline is actively advancing through its range.
    /// </summary>
    bool IsPlaying { get; }

    /// <summary>
    /// Gets a value indicating whether the timeline is paused at its current position.
    /// </summary>
    bool IsPaused { get; }

    /// <summary>
    /// Gets a value indicating whether the timeline is actively running.
    /// </summary>
    bool IsRunning { get; }

    #endregion

    #region Methods

    /// <summary>
    /// Determines whether some other state represents the same playback position within the specified tolerance.
    /// </summary>
    /// <param name="other">The other state to compare against. This cannot be null.</param>
    /// <param name="tolerance">Specifies the acceptable tolerance for determining whether positions are considered equivalent.</param>
    /// <returns>true if the current state's last known position and the other state's last known position are not null and are
    /// equal within the allowed tolerance; otherwise, false.</returns>
    bool IsEquivalent(IPlaybackState other, Tolerance tolerance);

    /// <summary>
    /// Determines whether some other state represents the same playback position within the default tolerance.
    /// </summary>
    /// <param name="other">The other state to compare against. This cannot be null.</param>
    /// <returns>true if the current state's last known position and the other state's last known position are not null and are
    /// equal within the default tolerance; otherwise, false.</returns>
    bool IsEquivalent(IPlaybackState other);

    /// <summary>
    /// Speed sits inside the Methods region although it is a property, so implementers must supply
    /// it with the state snapshot.
    /// </summary>
    float Speed { get; }

    #endregion
}
