using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// Base of the audiovisual players: it keeps the source, duration, size, rate and position, and
/// leaves opening the media, playing, pausing and seeking to the platform player.
/// </summary>
public abstract class AudiovisualPlayer : ServiceBase, IAudiovisualPlayer
{
    private TimeSpan _position;
    private float _playbackRate = 1f;

    protected AudiovisualPlayer(IDispatcher dispatcher, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        Dispatcher = dispatcher;
    }

    public event EventHandler<ValueChangeEventArgs<TimeSpan>>? PositionChanged;

    public IDispatcher Dispatcher { get; }

    public TimeSpan Duration { get; protected set; }

    public TimeSpan Position => _position;

    public string SourcePath { get; private set; } = string.Empty;

    public SizeI Size { get; protected set; }

    public float PlaybackRate
    {
        get => _playbackRate;
        set => Notifier.SetProperty(ref _playbackRate, value);
    }

    /// <summary>
    /// Only normal speed, unless a player can play at other rates.
    /// </summary>
    public virtual Range SupportedPlaybackRates { get; } = new(1f, 1f);

    /// <summary>
    /// Takes the source, duration and video size from <paramref name="info"/>, then opens the media
    /// at <paramref name="position"/> on the player's dispatcher.
    /// </summary>
    public async Task Load(IAudiovisualInfo info, TimeSpan position, CancellationToken token = default)
    {
        SourcePath = info.Path ?? string.Empty;
        Duration = info.Duration;
        Size = info.VideoStream?.Resolution ?? default;

        await Dispatcher.InvokeAsync(() => Initialize(position, token));
        if (token.IsCancellationRequested)
            return;

        SetPosition(position);
    }

    public virtual Task Unload() => Task.CompletedTask;

    public abstract Task<bool> Play();

    public abstract Task<bool> Pause();

    /// <summary>
    /// Seeks to <paramref name="position"/>, kept between zero and the duration.
    /// </summary>
    public async Task<bool> Seek(TimeSpan position)
    {
        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (Duration > TimeSpan.Zero && position > Duration) position = Duration;

        await SeekInternal(position);
        SetPosition(position);
        return true;
    }

    /// <summary>
    /// Opens the media on the player's dispatcher, ready to play from <paramref name="position"/>.
    /// </summary>
    protected abstract Task Initialize(TimeSpan position, CancellationToken token);

    protected abstract Task SeekInternal(TimeSpan value);

    /// <summary>
    /// Records the position the media is at and raises <see cref="PositionChanged"/>.
    /// </summary>
    protected void SetPosition(TimeSpan position)
    {
        var previous = _position;
        _position = position;
        PositionChanged?.Invoke(this, new ValueChangeEventArgs<TimeSpan>(position, previous));
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        await base.DisposeAsyncCore();
        await Unload();
    }
}
