/*
 * Keeps an animated model's playback position on a media clock and raises Render whenever the
 * position or the playback state changes, so the posed model can be redrawn. Load only moves the
 * status from Unloaded to Paused, and until then Position is null. Every position read or sought
 * is clamped to zero through the duration. EnsureRendered compares the clamped position with the
 * last one reported, so a running clock raises Render only when it has moved.
 */
using OblaRo.Graphics.Animation;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Graphics.Media;

/// <summary>
/// A player with no decoder: it keeps an animated model's position on a clock, from the
/// animation's begin to its duration, and reports each change through <see cref="Render"/> so the
/// posed model is drawn again.
/// </summary>
public sealed class ModelAnimationPlayer : IAudiovisualSessionPlayer
{
    private readonly Clock _clock;
    private readonly TimeSpan? _duration;
    /// <summary>
    /// MinValue matches no clamped position, so it means nothing has been reported yet.
    /// </summary>
    private TimeSpan _lastRendered = TimeSpan.MinValue;
    private PlaybackStatus _status = PlaybackStatus.Unloaded;

    public ModelAnimationPlayer(SemanticKey key, TimeSpan? duration, SizeI frameSize, TimeProvider? time = null)
    {
        _clock = new Clock(key, ClockKind.Media, time);
        _duration = duration;
        FrameSize = frameSize;
        // Without a duration the clock keeps its default range, and positions are clamped only
        // below zero.
        if (duration is { } d)
            _clock.PlaybackRange = new TimeRange(TimeSpan.Zero, d);
    }

    public event EventHandler? Render;

    public IDispatcher Dispatcher => SynchronousDispatcher.Default;

    public SizeI FrameSize { get; }

    public Size DisplaySize => FrameSize.ToSize();

    public PlaybackStatus Status => _status;

    /// <summary>
    /// With a 10 s duration, a clock at 12 s reads as 10 s.
    /// </summary>
    public TimeSpan? Position => _status.State == PlaybackState.Unloaded ? null : Clamp(_clock.Position);

    public TimeSpan? Duration => _duration;

    /// <summary>
    /// Never true without a duration, so Play then never rewinds.
    /// </summary>
    public bool HasReachedEnd => _duration is { } d && Position >= d;

    public Task Load(string path)
    {
        _status = new PlaybackStatus(PlaybackState.Paused, (float)_clock.Rate);
        RaiseRender();
        return Task.CompletedTask;
    }

    public void Play()
    {
        // Rewinding here lets Play restart from zero instead of staying pinned at the duration.
        if (HasReachedEnd)
            _clock.Seek(TimeSpan.Zero);
        _clock.Play();
        _status = new PlaybackStatus(PlaybackState.Playing, (float)_clock.Rate);
        RaiseRender();
    }

    public void Pause()
    {
        _clock.Pause();
        _status = new PlaybackStatus(PlaybackState.Paused, (float)_clock.Rate);
        RaiseRender();
    }

    public void Seek(TimeSpan position, SeekPrecision precision = SeekPrecision.Exact)
    {
        _clock.Seek(Clamp(position), precision);
        RaiseRender();
    }

    public void SetRate(float rate)
    {
        _clock.Rate = rate;
        // Changes the rate but keeps the state, and raises no Render.
        _status = _status with { PlaybackRate = rate };
    }

    /// <summary>
    /// Reports a new pose when the position has moved since the last one reported.
    /// </summary>
    public void EnsureRendered()
    {
        if (Position is { } position && position != _lastRendered)
            RaiseRender();
    }

    private void RaiseRender()
    {
        // Recorded before the handlers run, so a handler calling EnsureRendered sees no change.
        _lastRendered = Position ?? TimeSpan.MinValue;
        Render?.Invoke(this, EventArgs.Empty);
    }

    private TimeSpan Clamp(TimeSpan position) =>
        position < TimeSpan.Zero ? TimeSpan.Zero
        : _duration is { } d && position > d ? d
        : position;

    public void Dispose()
    {
        // After this Position reads null again, as before Load.
        _clock.Pause();
        _status = PlaybackStatus.Unloaded;
    }
}
