namespace OblaRo.Graphics.Animation;

using System;

using OblaRo.Graphics.Media;

/// <summary>
/// Position is _offset plus real time since _baseTimestamp, scaled by Rate, while running. When
/// paused it is _offset alone.
/// </summary>
public class Clock : IPlaybackClock
{
    public Id<Clock> Id { get; } = Id<Clock>.NextId();

    /// <summary>
    /// After a seek, source samples are not followed until one lands within tolerance of the target
    /// or this long has passed.
    /// </summary>
    private static readonly TimeSpan SeekSettleTimeout = TimeSpan.FromSeconds(2);

    private readonly TimeProvider _time;
    private TimeSpan _offset;
    private long _baseTimestamp;
    private bool _isRunning;
    private bool _seekPending;
    private SeekPrecision _seekPrecision;
    private TimeSpan? _seekSettleTarget;
    private long _seekSettleTimestamp;

    public Clock(SemanticKey key, ClockKind kind, TimeProvider? time = null)
    {
        Key = key;
        Kind = kind;
        _time = time ?? TimeProvider.System;
        _baseTimestamp = _time.GetTimestamp();
    }

    public SemanticKey Key { get; }
    public ClockKind Kind { get; }

    public TimeSpan? Duration { get; protected set; }

    public TimeRange? PlaybackRange { get; set; }

    public bool IsRunning => _isRunning;

    private double _rate = 1.0;
    public double Rate
    {
        get => _rate;
        set
        {
            if (_rate == value) return;
            // Settle first so time already elapsed is counted at the old rate. For example, 10 s
            // at rate 1 and then rate 2 gives 10 s plus twice the later time.
            Settle();
            _rate = value;
        }
    }

    public virtual TimeSpan Position
    {
        get
        {
            if (!_isRunning) return _offset;
            var rawElapsed = ElapsedSinceBase();
            return _offset + ScaleByRate(rawElapsed);
        }
    }

    public virtual void Play()
    {
        if (_isRunning) return;
        // Rebase so time spent paused is not counted as elapsed.
        _baseTimestamp = _time.GetTimestamp();
        _isRunning = true;
    }

    public virtual void Pause()
    {
        if (!_isRunning) return;
        // Fold elapsed time into _offset before stopping, since Position ignores elapsed time once
        // paused.
        Settle();
        _isRunning = false;
    }

    public virtual void Seek(TimeSpan position)
        => Seek(position, SeekPrecision.Exact);

    public virtual void Seek(TimeSpan position, SeekPrecision precision)
    {
        // Clamp to the playback range when one is set; without a
        // playback range the position is taken as given.
        if (PlaybackRange is { } window)
        {
            position = Clamp(position, window.Begin, window.End);
        }

        _offset = position;
        // Rebasing here makes the next Position read start from the seek target, whether running
        // or paused.
        _baseTimestamp = _time.GetTimestamp();
        _seekPending = true;
        _seekPrecision = precision;
        _seekSettleTarget = position;
        _seekSettleTimestamp = _time.GetTimestamp();
    }

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    public bool ConsumeSeekPending()
        => ConsumeSeekPending(out _);

    public bool ConsumeSeekPending(out SeekPrecision precision)
    {
        // Read-and-clear: only the first call after a seek returns true. Precision is that of the
        // last seek even when false.
        precision = _seekPrecision;
        var pending = _seekPending;
        _seekPending = false;
        return pending;
    }

    /// <summary>
    /// Synchronizes the clock to an externally-driven source position (media
    /// time playback). Rebases the clock's wall-clock anchor to "now" so that
    /// the next <see cref="Position"/> read returns close to the synced
    /// source value (plus whatever real time passes before the read).
    /// </summary>
    /// <remarks>
    /// Rebasing on every source update keeps the drift between the clock and
    /// the source bounded by the source's update interval instead of letting
    /// it grow over playback time.
    /// </remarks>
    public void SyncPositionFromSource(TimeSpan position)
    {
        _offset = position;
        _baseTimestamp = _time.GetTimestamp();
    }

    /// <summary>
    /// True when <paramref name="source"/> has reached the requested seek
    /// settle target or the settle timeout has elapsed. This prevents a
    /// master's immediate pre-seek source sample from undoing a UI seek.
    /// </summary>
    public bool ShouldFollowSource(TimeSpan source, TimeSpan tolerance)
    {
        // With no settle target, the source is always followed.
        if (_seekSettleTarget is not { } target) return true;

        var distance = source > target
            ? source - target
            : target - source;

        if (distance <= tolerance ||
            _time.GetElapsedTime(_seekSettleTimestamp) >= SeekSettleTimeout)
        {
            // Clearing the target means later calls follow the source until the next seek.
            _seekSettleTarget = null;
            return true;
        }

        return false;
    }

    public void SettleSeek() => _seekSettleTarget = null;

    /// <summary>
    /// Whether a seek still waits for the source to reach its target.
    /// </summary>
    public bool IsSeekSettling => _seekSettleTarget is not null;

    public void SetDuration(TimeSpan duration) => Duration = duration;

    private void Settle()
    {
        if (_isRunning)
        {
            _offset += ScaleByRate(ElapsedSinceBase());
        }
        _baseTimestamp = _time.GetTimestamp();
    }

    private TimeSpan ElapsedSinceBase()
    {
        var delta = _time.GetTimestamp() - _baseTimestamp;
        return TimeSpan.FromSeconds((double)delta / _time.TimestampFrequency);
    }

    private TimeSpan ScaleByRate(TimeSpan elapsed)
    {
        // Fractional ticks are truncated. For example, 1.5 s at rate 0.5 gives 0.75 s.
        return _rate == 1.0 ? elapsed : TimeSpan.FromTicks((long)(elapsed.Ticks * _rate));
    }
}
