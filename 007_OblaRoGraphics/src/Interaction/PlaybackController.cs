using System.Collections.Concurrent;
using System.Diagnostics;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Interaction;

using Composition;
using Animation;

/// <summary>
/// Routes host playback messages to the controlled clock. When that clock drives the session, the
/// timeline and cue clocks are moved with it.
/// </summary>
public class PlaybackController : IPlaybackController
{
    /// <summary>
    /// A seek landing this close to the end of a <c>Finish</c>-stopped range is
    /// treated as playback having reached the end: play restarts at the range
    /// start instead of from the boundary frame. Absorbs host/renderer end-time
    /// disagreements (composed renderers end a few frames later than MPV's
    /// audio-limited media); far smaller than any real cue, which is never this
    /// short at its boundary.
    /// </summary>
    static readonly TimeSpan EndTolerance = TimeSpan.FromMilliseconds(40);

    /// <summary>
    /// Longest time a backward shuttle waits for a settling seek before it
    /// issues the next one anyway.
    /// </summary>
    static readonly TimeSpan ShuttleStallTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// A negative value means a backward shuttle is active. Zero means none, and every shuttle
    /// check reads only this field.
    /// </summary>
    float _shuttleRate;
    TimeSpan _shuttleAnchorPosition;
    long _shuttleAnchorTimestamp;
    /// <summary>
    /// Zero means no shuttle seek has been issued since BeginShuttle, so the first AdvanceShuttle
    /// seeks without throttling.
    /// </summary>
    long _lastShuttleSeekTimestamp;
    /// <summary>
    /// Records which clock the shuttle started on. AdvanceShuttle drops the shuttle if the
    /// controlled clock has since changed.
    /// </summary>
    Id<Clock>? _shuttleClockId;

    /// <summary>
    /// Atomic play flag shared between the host command thread (producer, via
    /// <see cref="Play"/>) and the engine's idle cadence (consumer, via
    /// <see cref="ConsumePlayCommand"/>). A Play restarts at range end (the clock
    /// starts at Begin, not at end) while the idle state is Recording — those
    /// frames are discarded as "input" and there is no subsequent end-of-frame
    /// play check before the next cadence wakeup. This flag lets the cadence
    /// detect the command and force an unconditional frame that ticks the
    /// recording. (Exact Rule 4 reproduction for MPV fades.)
    /// </summary>
    int _playCommanded;

    /// <summary>
    /// Maximum rate at which backward shuttle re-seeks the demuxer. Negative
    /// seeks rebuild the demuxer from the start of the file up to the target
    /// (mpv issue #10790), so seeking further back on every presentation would
    /// pause playback for seconds; a few seeks per second looks like scrubbing.
    /// </summary>
    public TimeSpan ShuttleSeekInterval { get; set; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Session-wide fallback returned by GetMediaAudio for the cue driver and for media without an
    /// entry.
    /// </summary>
    public float Volume { get; set; } = 1.0f;

    /// <summary>
    /// Per-media overrides from SetMediaAudio. The cue driver's entry is stored but never read
    /// back.
    /// </summary>
    readonly ConcurrentDictionary<SemanticKey, (float Volume, bool Muted)> _mediaAudio = new();

    /// <summary>
    /// When true, Play on a clock within EndTolerance of its duration seeks to the range start
    /// before starting.
    /// </summary>
    public bool RestartAtEndOnPlay { get; set; } = true;

    /// <summary>
    /// When false, ranges run to natural media end (explicit pause only) while
    /// cue boundaries still come from <c>TimeRange</c>.
    /// </summary>
    public bool RangeEndStopEnabled { get; set; } = true;

    public PlaybackController(ClockManager clocks)
    {
        Clocks = clocks;
    }

    public void ProcessMessages(IReadOnlyList<HostMessage> messages)
    {
        for (var i = 0; i < messages.Count; i++)
        {
            // Messages are applied in list order. Types not listed here are ignored.
            switch (messages[i])
            {
                case PlayMessage play:
                    Play(play.Rate);
                    break;
                case PlayMediaMessage play:
                    PlayMedia(play.Key, play.Rate);
                    break;
                case PauseMessage:
                    Pause();
                    break;
                case PauseMediaMessage pause:
                    PauseMedia(pause.Key);
                    break;
                case SeekMediaMessage seek:
                    SeekMedia(seek.Key, seek.Position);
                    break;
                case SeekMessage seek:
                    Seek(seek.Position, seek.Precision);
                    break;
                case SetRateMessage setRate:
                    SetRate(setRate.Rate);
                    break;
                case SetControlledMediaMessage control:
                    SetControlledMedia(control.Key);
                    break;
                case SeekToCueStartMessage:
                    // End the shuttle first so the next AdvanceShuttle does not seek away from
                    // this position.
                    EndShuttle();
                    Clocks.Cue.Seek(TimeSpan.Zero);
                    break;
                case SeekToTimelineStartMessage:
                    EndShuttle();
                    Clocks.Timeline.Seek(TimeSpan.Zero);
                    break;
            }
        }
    }

    /// <summary>
    /// Re-targets the controlled clock to a specific media item. Changing the
    /// target ends an in-progress shuttle, mirroring the scene's clock-swap rule.
    /// </summary>
    public SemanticKey? ControlledMediaKey { get; private set; }

    public void SetControlledMedia(SemanticKey? mediaKey)
    {
        // Re-selecting the same media returns early so a running shuttle is not ended.
        if (ControlledMediaKey == mediaKey)
        {
            return;
        }

        EndShuttle();
        ControlledMediaKey = mediaKey;
    }

    Clock? ControlledClock
    {
        get
        {
            // A null key, or a key with no media clock, falls back to the primary media clock,
            // which may itself be null.
            if (ControlledMediaKey is { } key
                && Clocks.MediaClocks.TryGetValue(key, out var clock))
            {
                return clock;
            }

            // Driver-primary media (video) dispatches through the ClockManager's
            // driver-streams stub, not MediaClocks.
            return Clocks.PrimaryMediaClock;
        }
    }

    /// <summary>
    /// True when the controlled clock is the manager's driver-primary media
    /// clock, i.e. controlling it also drives the timeline/cue clocks.
    /// </summary>
    bool ControlsDriver
    {
        get
        {
            var controlled = ControlledClock;
            var driver = Clocks.PrimaryMediaClock;
            // With no controlled clock or no primary media clock, commands are treated as driving
            // the session clocks.
            return controlled is null || driver is null || ReferenceEquals(controlled, driver);
        }
    }

    public void Play(float? rate = null)
    {
        // The shuttle ends even when a guard below refuses the start.
        EndShuttle();

        if (CanStartPlayback?.Invoke() == false)
        {
            return;
        }

        if (IsStartBlockedByFault(ControlledClock))
        {
            return;
        }

        // A null, zero, negative or NaN rate becomes 1. Reverse motion only goes through SetRate.
        var enforcedRate = rate is > 0f ? rate.Value : 1.0f;
        var controlled = ControlledClock;
        var controlsDriver = ControlsDriver;

        if (controlsDriver)
        {
            // The frame coordinator syncs the cue clock to the timeline clock (rate
            // included) on presented frames, so the primary clock that drives it is
            // the timeline clock.
            Clocks.Timeline.Rate = enforcedRate;
            Clocks.Cue.Rate = enforcedRate;
        }

        if (controlled is not null)
        {
            controlled.Rate = enforcedRate;
        }

        // Rates are set before this restart and the seek comes before Play. Example: duration 10
        // s, position 9.97 s is at least 9.96 s, so playback restarts at PlaybackRange.Begin, or
        // zero without a range.
        if (RestartAtEndOnPlay
            && controlled is not null
            && controlled.Duration is { } duration
            && duration > TimeSpan.Zero
            && controlled.Position >= duration - EndTolerance)
        {
            // Restart a finished range at its authored start, not at the cue
            // data's [0, Duration] domain start (which reads as "epsilon before
            // Begin" to range-aware callers and can derail a following
            // timed-cue drag).
            controlled.Seek(controlled.PlaybackRange?.Begin ?? TimeSpan.Zero);
        }

        if (controlsDriver)
        {
            Clocks.Timeline.Play();
            Clocks.Cue.Play();
        }

        if (controlled is not null)
        {
            controlled.Play();
        }

        // Set only when Play gets past both guards. ConsumePlayCommand clears it.
        Volatile.Write(ref _playCommanded, 1);
    }

    /// <summary>
    /// Consumes the atomic play flag. Returns true at most once per command, from
    /// the host command thread (<see cref="Play"/>) to the engine's cadence
    /// thread. The cadence uses this to force an unconditional frame when a Play
    /// restarts at range end (recording idle path would otherwise discard it as
    /// "input" and leave no later end-of-frame check before the next cadence
    /// wakeup). Exact Rule 4 reproduction for MPV fades.
    /// </summary>
    public bool ConsumePlayCommand()
        => Interlocked.Exchange(ref _playCommanded, 0) != 0;

    public void Pause()
    {
        EndShuttle();
        var controlled = ControlledClock;

        // Rates return to 1 on pause, so a later resume without a rate does not keep a fast or
        // slow speed.
        if (ControlsDriver)
        {
            Clocks.Timeline.Rate = 1;
            Clocks.Cue.Rate = 1;
            Clocks.Timeline.Pause();
            Clocks.Cue.Pause();
        }

        if (controlled is not null)
        {
            controlled.Rate = 1;
            controlled.Pause();
        }
    }

    /// <summary>
    /// Pauses a single media item's clock without touching other items. A
    /// paused media duration-stops its own cue while sibling media keep going.
    /// </summary>
    public void PauseMedia(SemanticKey mediaKey)
    {
        if (!Clocks.MediaClocks.TryGetValue(mediaKey, out var clock))
        {
            return;
        }

        // Only a shuttle on this same clock is ended. A shuttle on another clock keeps running.
        if (_shuttleClockId == clock.Id)
        {
            EndShuttle();
        }

        clock.Rate = 1;
        clock.Pause();

        // When this media item is the controlled clock that drives the timeline
        // and cue clocks, the session must freeze too — otherwise canvas media
        // and non-media cues keep resolving against live timeline time and
        // animate on a "paused" presentation.
        if (Clocks.CueDriverKey == mediaKey)
        {
            Clocks.Timeline.Rate = 1;
            Clocks.Cue.Rate = 1;
            Clocks.Timeline.Pause();
            Clocks.Cue.Pause();
        }
    }

    public void PlayMedia(SemanticKey mediaKey, float? rate = null)
    {
        if (!Clocks.MediaClocks.TryGetValue(mediaKey, out var clock))
        {
            return;
        }

        if (CanStartPlayback?.Invoke() == false)
        {
            return;
        }

        if (IsStartBlockedByFault(clock))
        {
            return;
        }

        if (_shuttleClockId == clock.Id)
        {
            EndShuttle();
        }

        // Same clamp as Play: non-positive or missing rates become 1.
        var enforcedRate = rate is > 0f ? rate.Value : 1.0f;

        clock.Rate = enforcedRate;

        // The clock driving the session (cue clock) also drives the timeline: when
        // this media item is it, start the shared session clocks running and in
        // lockstep with it, resuming from the paused position. The frame
        // coordinator then syncs the cue clock from the timeline clock on
        // presented frames from the next frame on, so the model cannot pause again
        // afterwards (which would strand the resumed media at its paused position).
        // Otherwise leave the shared session alone — the media stays on its own
        // clock, drifting with the session.
        if (Clocks.CueDriverKey == mediaKey)
        {
            Clocks.Timeline.Rate = enforcedRate;
            Clocks.Cue.Rate = enforcedRate;
            Clocks.Timeline.Play();
            Clocks.Cue.Play();
        }

        // The media clock starts after the session clocks, so all of them share the new rate when
        // it runs.
        clock.Play();
    }

    public void SeekMedia(SemanticKey mediaKey, TimeSpan position)
    {
        if (!Clocks.MediaClocks.TryGetValue(mediaKey, out var clock))
        {
            return;
        }

        if (_shuttleClockId == clock.Id)
        {
            EndShuttle();
        }

        // Per-media seeks are always exact, whatever precision a session seek uses.
        clock.Seek(position, SeekPrecision.Exact);
    }

    public void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Exact)
    {
        EndShuttle();
        SeekCore(position, precision);
    }

    void SeekCore(TimeSpan position, SeekPrecision precision)
    {
        // Scrubbing, speed control, and shuttle seek only the driver-primary
        // media clock. Cues own their positions and resync via the frame
        // coordinator, so seeking the driver media moves the rest of the tree;
        // for cue-driven presentations (no driver media) the cue clock is moved
        // directly instead.
        if (ControlledClock is { } controlled)
        {
            controlled.Seek(position, precision);
            return;
        }

        Clocks.Cue.Seek(position, precision);
    }

    public void SetRate(float rate)
    {
        switch (rate)
        {
            // A backward rate is gated like Play because it starts motion. Zero pauses. A positive
            // rate changes speed only and does not start a paused clock.
            case < 0:
                if (CanStartPlayback?.Invoke() == false)
                {
                    return;
                }

                if (IsStartBlockedByFault(ControlledClock))
                {
                    return;
                }

                BeginShuttle(rate);
                break;

            case 0:
                Pause();
                break;

            default:
                EndShuttle();

                var controlsDriver = ControlsDriver;

                if (controlsDriver)
                {
                    // Mirror Play(): the frame coordinator syncs the cue clock to
                    // the timeline clock (rate included) on presented frames, so
                    // the timeline clock must carry the rate too.
                    Clocks.Timeline.Rate = rate;
                    Clocks.Cue.Rate = rate;
                }

                var controlled = ControlledClock;

                if (controlled is not null)
                {
                    controlled.Rate = rate;
                }

                break;
        }
    }

    void BeginShuttle(float rate)
    {
        // Pause clears any earlier shuttle and resets rates to 1. The new state is set after it.
        // Without a controlled clock, no shuttle starts.
        Pause();

        var controlled = ControlledClock;

        if (controlled is null)
        {
            return;
        }

        _shuttleRate = rate;
        _shuttleClockId = controlled.Id;
        _shuttleAnchorPosition = controlled.Position;
        _shuttleAnchorTimestamp = Stopwatch.GetTimestamp();
        // Reset so the first AdvanceShuttle seeks immediately.
        _lastShuttleSeekTimestamp = 0;
    }

    /// <summary>
    /// Only the rate is cleared. The anchor fields go stale but are unused until BeginShuttle
    /// rewrites them.
    /// </summary>
    void EndShuttle() => _shuttleRate = 0;

    /// <summary>
    /// Steps one backward-shuttle re-seek, wall-clock anchored so the media's
    /// sequential reverse readback has filled in behind each new position and
    /// the overlap decoder can serve slide-backs from cache (see the shuttle
    /// notes in the relay guide). Returns false when no shuttle is active.
    /// </summary>
    public bool AdvanceShuttle()
    {
        if (_shuttleRate >= 0)
        {
            return false;
        }

        var controlled = ControlledClock;

        // A shuttle does not follow a controlled-media change. It ends instead.
        if (controlled is null || controlled.Id != _shuttleClockId)
        {
            EndShuttle();
            return false;
        }

        // Throttle first so a frame that skips the seek also skips the settling
        // reset, letting the last issued seek complete before the next one.
        var now = Stopwatch.GetTimestamp();

        if (_lastShuttleSeekTimestamp != 0
            && Stopwatch.GetElapsedTime(_lastShuttleSeekTimestamp, now) < ShuttleSeekInterval)
        {
            return false;
        }

        // While the last seek is still settling, skip this step. After ShuttleStallTimeout since
        // that seek, issue the next one anyway.
        if (controlled.IsSeekSettling
            && _lastShuttleSeekTimestamp != 0
            && Stopwatch.GetElapsedTime(_lastShuttleSeekTimestamp, now) < ShuttleStallTimeout)
        {
            return false;
        }

        _lastShuttleSeekTimestamp = now;

        // The position comes from wall time since the anchor, not from the clock. Example: anchor
        // 60 s, rate -2, 1.5 s elapsed gives 57 s.
        var elapsed = Stopwatch.GetElapsedTime(_shuttleAnchorTimestamp, now);
        var position = _shuttleAnchorPosition
            + TimeSpan.FromTicks((long)(elapsed.Ticks * (double)_shuttleRate));

        var rangeBegin = controlled.PlaybackRange?.Begin ?? TimeSpan.Zero;

        // Reaching the range start clamps the position and ends the shuttle. The final seek is
        // still issued and true is returned.
        if (position <= rangeBegin)
        {
            position = rangeBegin;
            EndShuttle();
        }

        // SeekCore is used rather than Seek, because Seek would end the shuttle it belongs to.
        SeekCore(position, SeekPrecision.Exact);
        return true;
    }

    public bool IsMuted { get; set; }

    public void SetMediaAudio(SemanticKey key, float volume, bool muted)
    {
        _mediaAudio[key] = (volume, muted);
    }

    public (float Volume, bool Muted) GetMediaAudio(SemanticKey key)
    {
        // The driver media follows the controlling model's audio state (the
        // driver clock may animate volume; its policy key changes with a
        // controlled-media swap). Without a controlling model during timed
        // playback the driver is excluded.
        return key != Clocks.CueDriverKey && _mediaAudio.TryGetValue(key, out var value)
            ? value
            : (Volume, IsMuted);
    }

    public bool IsShuttling => _shuttleRate < 0;

    public bool ClipRangesEnabled
    {
        get => Clocks.ClipRangesEnabled;
        set => Clocks.ClipRangesEnabled = value;
    }

    /// <summary>
    /// Optional gate consulted when the host starts playback of a clock that
    /// may target finite media (<see cref="Play(float?)"/>, <see
    /// cref="PlayMedia"/>, or a backward <see cref="SetRate"/>). Mirrors the
    /// engine-level audio-track guard: returning false silently absorbs the
    /// command (no play rate/volume changes) so a host command cannot start a
    /// track that is known not to open. Pause/seek are never gated.
    /// </summary>
    public Func<bool>? CanStartPlayback { get; set; }

    /// <summary>
    /// When false (the default), a start request whose target media source
    /// has a recorded latched runtime fault is silently absorbed before the
    /// clock starts: playing a faulted stream would redispatch the decoder and
    /// re-hit the same fault (the engine would be left open from then on), as
    /// the source-fault policy in the relay guide describes. Seek and pause
    /// remain available. Hosts that deliberately retry can set this and call
    /// <see cref="ClockManager.ClearSourceFault"/> for each key they want to
    /// clear.
    /// </summary>
    public bool PlaysFaultedMedia { get; set; }

    /// <summary>
    /// A null clock is never blocked. The fault check is by the clock's Key.
    /// </summary>
    bool IsStartBlockedByFault(Clock? media)
        => media is not null && !PlaysFaultedMedia && Clocks.IsSourceFaulted(media.Key);

    public PlaybackStatus PlaybackStatus
    {
        get
        {
            // While shuttling, status reports Playing with the negative rate, although the clocks
            // themselves are paused.
            if (_shuttleRate < 0)
            {
                return new(PlaybackState.Playing, _shuttleRate);
            }

            var controlled = ControlledClock;
            // Without a controlled clock, state and rate come from the cue clock.
            var running = controlled?.IsRunning ?? Clocks.Cue.IsRunning;
            var rate = (float)(controlled?.Rate ?? Clocks.Cue.Rate);
            return new(running ? PlaybackState.Playing : PlaybackState.Paused, rate);
        }
    }

    protected ClockManager Clocks { get; }
}
