namespace OblaRo.Drawing.Animation;

/// <summary>
/// Playback operations return Task&lt;bool&gt;, so callers await each one and check whether it took
/// effect.
/// </summary>
public interface ITimeline :
    INotify
{
    #region Events

    /// <summary>
    /// Occurs when the cue range changes.
    /// </summary>
    event EventHandler<ValueChangeEventArgs<TimeRange>>? CueRangeChanged;

    /// <summary>
    /// Occurs when the end of the timeline is reached
    /// </summary>
    event EventHandler? EndCueRange;

    event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

    event EventHandler<ChangeEventArgs<IPlaybackState>>? PlaybackStateChanged;

    #endregion

    #region Methods

    Task<bool> Play();

    /// <summary>
    /// The optional arguments set what happens after play stops: a seek position on pause or end,
    /// and a cue range on pause; they match SeekToOnPause, SeekToOblaRoEnd and
    /// SetCueRangeOnPause.
    /// </summary>
    Task<bool> Play(
        TimeSpan begin,
        TimeSpan end,
        TimeSpan? seekToOnPause = null,
        TimeSpan? seekToOnEnded = null,
        TimeRange? setCueRangeOnPause = null);

    Task<bool> Pause();

    /// <summary>
    /// Offset is measured from origin, which defaults to the start of the timeline.
    /// </summary>
    Task<bool> Seek(
        TimeSpan offset,
        TimelineSeekOrigin origin = TimelineSeekOrigin.Begin);

    /// <summary>
    /// Rate sets the speed of a continuous seek; TimelineState has a ContinuouslySeeking value for
    /// this.
    /// </summary>
    Task<bool> ContinuouslySeek(float rate);

    bool ResetCueRange();

    Task<bool> SetPlaybackState(IPlaybackState newState);

    #endregion

    #region Properties

    TimeRange CueRange { get; set; }

    bool IsPlaying { get; }

    bool IsPaused { get; }

    bool IsSeekingForward { get; }

    bool IsSeekingBackward { get; }

    float Speed { get; }

    bool CanPlay { get; }

    bool CanPause { get; }

    bool CanSeekForward { get; }

    bool CanSeekBackward { get; }

    IPlaybackState PlaybackState { get; }

    /// <summary>
    /// Held beside PlaybackState so a change can be reported with both old and new snapshots.
    /// </summary>
    IPlaybackState PreviousPlaybackState { get; }

    TimeRange TotalRange { get; }

    TimeSpan Position { get; }

    bool IsEmpty { get; }

    bool HasClock { get; }

    /// <summary>
    /// Settable flag that decides whether Position is limited to CueRange instead of TotalRange.
    /// </summary>
    bool IsPositionRestrictedToCueRange { get; set; }

    TimeSpan? SeekToOblaRoEnd { get; }

    TimeSpan? SeekToOnPause { get; }

    TimeRange? SetCueRangeOnPause { get; }

    #endregion
}
