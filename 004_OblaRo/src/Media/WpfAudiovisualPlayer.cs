/*
 * Plays media through a WPF MediaPlayer driven by a MediaClock built from a MediaTimeline. Load
 * sets the source and builds the paused player and clock on the dispatcher. It then awaits Open,
 * which MediaOpened, MediaFailed or cancellation completes. Seeks are coalesced: one seek is in
 * flight as the pending position, and at most one later request waits as the next position.
 * Positions reported by the clock settle the pending seek and start the queued one. Position,
 * request and open state are changed under SyncLock.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Animation;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

[ServiceRegistration(typeof(IWpfAudiovisualPlayer))]
public partial class WpfAudiovisualPlayer : ServiceBase, IWpfAudiovisualPlayer
{
    #region Private Properties

    /// <summary>
    /// Set in Initialize and attached to MediaPlayer. Play, pause and seek all act on its
    /// Controller, and every caller tolerates null before Load.
    /// </summary>
    private MediaClock? Clock { get; set; }

    private MediaTimeline? Timeline { get; set; }

    /// <summary>
    /// Completed once: true from MediaOpened, an exception from MediaFailed, or cancellation. The
    /// TrySet calls make later completions no-ops.
    /// </summary>
    protected TaskCompletionSource<bool> Open { get; }

    /// <summary>
    /// The seek already sent to the clock that has not been confirmed by a reported position.
    /// </summary>
    private TimeSpan? PendingRequestedPosition { get; set; }

    /// <summary>
    /// The newest seek that arrived while another was pending. Each new request replaces the
    /// earlier one.
    /// </summary>
    private TimeSpan? NextRequestedPosition { get; set; }

    private NativePlayerSettings Settings { get; }

    #endregion Private Properties

    #region Public Properties

    public SizeI Size { get; protected set; }

    public TimeSpan Duration { get; protected set; }

    #endregion Public Properties

    #region Properties

    /// <summary>
    /// Minimum and maximum are both 1, so only normal speed is advertised.
    /// </summary>
    public Range SupportedPlaybackRates { get; } = new(1f, 1f);

    public string? SourcePath { get => _source; private set => Notifier.SetProperty(ref _source, value); }

    public TimeSpan Position => _position;

    public float PlaybackRate
    {
        get => _playbackRate;
        set
        {
            // PropertyChanged for PlaybackRate is raised only when SetProperty reports that the
            // value changed.
            if (Notifier.SetProperty(ref _playbackRate, value, out _, true))
            {
                OnPropertyChanged(nameof(PlaybackRate));
            }
        }
    }

    #endregion Properties

    #region Fields

    private TimeSpan _position;
    /// <summary>
    /// Counts seeks since the position last settled with nothing queued. OnSourcePositionChanged
    /// resets it to zero.
    /// </summary>
    private int _positionRequestCount;
    private string? _source;

    [SuppressMessage("Style", "IDE0032:Use auto property", Justification = "<Pending>")]
    private float _playbackRate = 1.0f;

    #endregion Fields

    #region Constructors

    public WpfAudiovisualPlayer(NativePlayerSettings settings, IDispatcher dispatcher, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        Open = new TaskCompletionSource<bool>();
        Dispatcher = dispatcher;
        Settings = settings;
    }

    #endregion Constructors

    #region IWpfAudiovisualPlayer Implementation

    public MediaPlayer? MediaPlayer { get; private set; }

    public TileBrush? ToWpfBrush(MediaBrush source)
    {
        // The viewport combines the natural video size with the source's normalized bounds. The
        // VideoDrawing fills the viewport's full size, and the brush view is then set from the
        // same viewport.
        var viewport = new Viewport(Size.ToSize(), source.Viewport.NormalizedBounds);
        var drawing = new VideoDrawing
        {
            Player = MediaPlayer,
            Rect = new(0, 0, viewport.FullSize.Width, viewport.FullSize.Height)
        };

        var brush = new DrawingBrush(drawing);
        brush.SetView(viewport);
        return brush;
    }

    #endregion IWpfAudiovisualPlayer Implementation

    #region IAudiovisualPlayer Implementation

    public Task Unload()
    {
        if (Clock != null)
        {
            // The handlers are removed before Stop, so time changes raised by stopping the clock
            // are not reported as positions.
            Clock.CurrentTimeInvalidated -= HandleClockCurrentTimeInvalidated;
            Clock.Completed -= HandleClockCompleted;
            Clock.Controller.Stop();
        }

        MediaPlayer = null;
        return Task.CompletedTask;
    }

    #endregion IAudiovisualPlayer Implementation

    public Task<bool> Pause()
    {
        // Before Load there is no clock, so Pause and Play do nothing and still report true.
        Clock?.Controller.Pause();
        return Task.FromResult(true);
    }

    public Task<bool> Play()
    {
        Clock?.Controller.Resume();
        return Task.FromResult(true);
    }

    #region IAudioVideoPlayer Implementation

    public async Task<bool> Seek(TimeSpan position)
    {
        // Clamps the request into range. For example, -5 s becomes zero and any value past
        // Duration becomes Duration.
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (position > Duration) position = Duration;

        var deltaFromCurrent = Math.Abs(position.TotalMilliseconds - _position.TotalMilliseconds);
        // A target within 10 ms of the current position skips the clock. For example, at 1000 ms a
        // request for 1008 ms gives a delta of 8, so PositionChanged(1008, 1008) is raised and no
        // seek is made.
        if (deltaFromCurrent < 10)
        {
            RaisePositionChanged(position, position);
            return true;
        }

        using (var lock1 = TimedLocker.Lock(SyncLock, true))
        {
            // After more than 10 requests without settling, the queued next seek is dropped. The
            // request then falls through to become the new pending seek and goes straight to the
            // clock, so a long burst of requests still moves playback.
            _positionRequestCount++;
            if (_positionRequestCount > 10)
            {
                NextRequestedPosition = null;
            }
            else if (PendingRequestedPosition.HasValue)
            {
                // A missing next position becomes TimeSpan.MaxValue, so it never matches. For
                // example, with 5000 ms pending and nothing queued, 5004 ms is dropped and 7000 ms
                // is queued as next.
                var deltaFromPending = Math.Abs(position.TotalMilliseconds - (PendingRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds);
                var deltaFromNext = Math.Abs(position.TotalMilliseconds - (NextRequestedPosition ?? TimeSpan.MaxValue).TotalMilliseconds);

                if (deltaFromPending < 10 || deltaFromNext < 10) return true; // Already requested.

                NextRequestedPosition = position;
                return true;
            }

            // The pending position is recorded under the lock. The clock seek is made after the
            // lock is released.
            PendingRequestedPosition = position;
        }
        await SeekToInternal(position);
        return true;

    }

    public async Task Load(IAudiovisualInfo info, TimeSpan position, CancellationToken token = default)
    {
        // Set before Initialize because Initialize builds an absolute Uri from it. A relative path
        // makes that Uri constructor throw UriFormatException.
        SourcePath = info.Path;

        // Initialize on UI thread to enable clock access on UI thread
        await Dispatcher.InvokeAsync(() => Initialize(token, position));
        // Awaiting rethrows the MediaFailed exception, or TaskCanceledException when Open was
        // canceled.
        await Open.Task;
        if (token.IsCancellationRequested) return;

        // Don't just spin waiting for non-zero we need to be sure the OpenFailed event isn't going to fire
        if (Duration == TimeSpan.Zero)
        {
            // Duration can still be zero here if no clock existed when the media opened, or if the
            // media reports zero length. Both cases are raised as errors.
            Guard.Throw(new Exception("Invalid media duration."));
        }
    }

    #endregion IAudioVideoPlayer Implementation

    #region Private Methods

    protected Task SeekToInternal(TimeSpan value)
    {
        // Seeks from BeginTime, so the value is an absolute position in the media.
        Clock?.Controller.Seek(value, TimeSeekOrigin.BeginTime);
        return Task.CompletedTask;
    }

    #endregion Private Methods

    #region ObservableBase Overrides

    protected override async ValueTask DisposeAsyncCore()
    {
        // Base disposal runs first, then Unload detaches the clock handlers and stops the clock.
        await base.DisposeAsyncCore();
        await Unload();
    }

    #endregion ObservableBase Overrides

    #region Event Handlers

    private void Initialize(CancellationToken token, TimeSpan position)
    {
        try
        {
            using var @lock = TimedLocker.Lock(SyncLock, true);

            // The throw is caught below, which cancels Open so that Load's await ends instead of
            // waiting.
            if (token.IsCancellationRequested) token.ThrowIfCancellationRequested();

            // ScrubbingEnabled makes WPF render frames while paused, so seeks show the new frame.
            MediaPlayer = new MediaPlayer
            {
                ScrubbingEnabled = true,
                Volume = 1.0,
                Position = position
            };

            // The handlers are hooked before the clock is attached, because attaching the clock is
            // what makes the player open the media.
            MediaPlayer.MediaFailed += HandlePlayerMediaFailed;
            MediaPlayer.MediaEnded += HandlePlayerMediaEnded;
            MediaPlayer.MediaOpened += HandlePlayerMediaOpened;

            Timeline = new MediaTimeline(new Uri(SourcePath!, UriKind.Absolute));
            Clock = Timeline.CreateClock();

            MediaPlayer.Clock = Clock;
            // Paused at once so nothing plays until Play is called.
            Clock.Controller.Pause();

            Timeline.Freeze();
            MediaPlayer.Freeze();
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught. Other exceptions leave Initialize and reach Load
            // through the dispatcher task.
            Open.TrySetCanceled();
        }
    }

    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

    private void RaisePositionChanged(TimeSpan value, TimeSpan previous)
    {
        PositionChanged?.Invoke(this, new(value, previous, false));
    }

    /// <summary>
    /// When the clock completes or the media ends, the player is left paused rather than stopped.
    /// The Pause task is discarded.
    /// </summary>
    private void HandleClockCompleted(object? sender, EventArgs e)
    {
        Pause();
    }

    private void HandlePlayerMediaEnded(object? sender, EventArgs e)
    {
        Pause();
    }

    private void HandleClockCurrentTimeInvalidated(object? sender, EventArgs e)
    {
        // This is how we get the position from the media player.
        if (Clock?.CurrentTime is { } value)
        {
            // CurrentTime is null while the clock is stopped, and then no position is reported.
            OnSourcePositionChanged(value);
        }
    }

    /// <summary>
    /// Takes a position reported by the clock: the pending seek is settled, a queued next seek is
    /// started, and PositionChanged is raised.
    /// </summary>
    private void OnSourcePositionChanged(TimeSpan value)
    {
        TimeSpan previous;
        TimeSpan? next;
        using (var @lock = TimedLocker.Lock(SyncLock, true))
        {
            // For example, with 5000 ms pending and 7000 ms queued, a report of 5000 ms stores
            // 5000, makes 7000 the pending seek, clears next and keeps the count. A later report
            // with nothing queued clears pending and resets the count to 0.
            previous = _position;
            _position = value;
            next = NextRequestedPosition;
            NextRequestedPosition = null;
            PendingRequestedPosition = next;
            if (next is null) _positionRequestCount = 0;
        }

        // The queued seek is started after the lock is released, and its task is discarded.
        if (next is { } position)
            _ = SeekToInternal(position);

        RaisePositionChanged(value, previous);
    }

    private void HandlePlayerMediaOpened(object? sender, EventArgs e)
    {
        // A null player means Unload ran before opening finished, so Open is canceled.
        var player = MediaPlayer;
        if (player == null)
        {
            Open.TrySetCanceled();
            return;
        }

        // Pull these natural values early.
        var width = player.NaturalVideoWidth;
        var height = player.NaturalVideoHeight;
        // The clock handlers are hooked only after opening, so no position is reported before Size
        // and Duration are set. A NaturalDuration without a TimeSpan, such as Automatic or
        // Forever, falls back to AudiovisualMaxDuration.
        if (Clock is { } clock)
        {
            var dur = clock.NaturalDuration;
            using (var @lock = TimedLocker.Lock(SyncLock, true))
            {
                clock.CurrentTimeInvalidated += HandleClockCurrentTimeInvalidated;
                clock.Completed += HandleClockCompleted;
                Size = new(width, height);
                Duration = dur.HasTimeSpan ? dur.TimeSpan : Constants.AudiovisualMaxDuration;
            }
            clock.Controller.Pause();
        }

        Open.TrySetResult(true);
    }

    private void HandlePlayerMediaFailed(object? sender, ExceptionEventArgs e)
    {
        using (var @lock = TimedLocker.Lock(SyncLock, true))
        {
            // Duration is zeroed, and Open is faulted so the await in Load throws the media's
            // error.
            Duration = TimeSpan.Zero;
        }
        Open.TrySetException(e.ErrorException);
    }

    #endregion Event Handlers

    #region IHasDispatcher Implementation

    public IDispatcher Dispatcher { get; }

    #endregion IHasDispatcher Implementation
}
