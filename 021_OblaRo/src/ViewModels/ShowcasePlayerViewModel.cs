/*
 * Plays one showcase video inside a presentation host. Open cancels any earlier session, downloads
 * the item's media through the showcase service while reporting progress, composes it, and
 * attaches it to the host before starting playback. Play, pause and seek are posted to the host as
 * messages. The host's clock tick feeds state back into the view model: the playing flag, the time
 * text, the duration, the scrub position and any audio settings still waiting to be applied. Close
 * tears down only a session that reached the ready state, and DisposeAsync then disposes the host.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Commands.Playback;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IShowcasePlayerViewModel))]
public class ShowcasePlayerViewModel : ViewModelBase, IShowcasePlayerViewModel
{
    /// <summary>
    /// Frame rate the constructor assigns to the host.
    /// </summary>
    private const float PlayerFrameRate = 30f;

    private readonly IShowcaseService _showcase;
    /// <summary>
    /// Belongs to the most recent Open; Close cancels it so a download still in progress ends
    /// without presenting anything.
    /// </summary>
    private CancellationTokenSource? _cts;
    private ShowcaseItem? _item;
    private bool _isDownloading;
    private float _downloadPercent;
    private bool _isReady;
    private bool _isPlaying;
    private string _timeText = string.Empty;
    private string? _errorMessage;
    private double _scrubFraction;
    private bool _isMuted;
    private float _volume = 100f;
    private TimeSpan? _duration;
    /// <summary>
    /// Set when new media is attached, because its players may not exist yet; the first tick that
    /// finds active players applies mute and volume and clears it.
    /// </summary>
    private bool _audioDirty;
    /// <summary>
    /// True while the tick handler writes ScrubFraction, so the setter does not post that position
    /// back as a seek.
    /// </summary>
    private bool _syncingScrub;

    public ShowcasePlayerViewModel(
        IShowcaseService showcase,
        IPresentationHost contentHost,
        IViewModelContext viewModelContext) : base(viewModelContext)
    {
        _showcase = showcase;
        ContentHost = contentHost;
        ContentHost.TargetFrameRate = PlayerFrameRate;
        ContentHost.ClockTicked += ContentHost_ClockTicked;
        DisplayName = "Showcase Player";
    }

    public event EventHandler? CloseRequested;

    /// <summary>Exposes the presentation host to the view.</summary>
    public IPresentationHost ContentHost { get; }

    public ShowcaseItem? Item
    {
        get => _item;
        private set => SetProperty(ref _item, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetProperty(ref _isDownloading, value);
    }

    public float DownloadPercent
    {
        get => _downloadPercent;
        private set => SetProperty(ref _downloadPercent, value);
    }

    public bool IsReady
    {
        get => _isReady;
        private set => SetProperty(ref _isReady, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set => SetProperty(ref _isPlaying, value);
    }

    public string TimeText
    {
        get => _timeText;
        private set => SetProperty(ref _timeText, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is derived from this field, so it is only raised when the message actually
            // changed.
            if (!SetProperty(ref _errorMessage, value))
                return;

            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(ErrorMessage));
        }
    }

    public bool HasError => ErrorMessage is not null;

    public double ScrubFraction
    {
        get => _scrubFraction;
        set
        {
            if (!SetProperty(ref _scrubFraction, value))
                return;

            // For example, a duration of 2:00 and a value of 0.25 posts a seek to 0:30, and values
            // outside 0 to 1 are clamped; nothing is posted while the duration is unknown or zero.
            if (_syncingScrub || !IsReady)
                return;

            var duration = _duration;
            if (duration is { } d && d > TimeSpan.Zero)
                ContentHost.Post(new SeekMessage(d * Math.Clamp(value, 0d, 1d)));
        }
    }

    public bool IsMuted
    {
        get => _isMuted;
        set
        {
            if (SetProperty(ref _isMuted, value))
                ApplyAudio();
        }
    }

    public float Volume
    {
        get => _volume;
        set
        {
            if (SetProperty(ref _volume, value))
                ApplyAudio();
        }
    }

    public async Task Open(ShowcaseItem item)
    {
        await Close();
        Item = item;
        ErrorMessage = null;

        // The local copy keeps the later cancellation check tied to this session, even if another
        // Open has replaced the field.
        var cts = _cts = new CancellationTokenSource();
        var status = new ExecutionStatus(cts.Token);

        try
        {
            IsDownloading = true;
            DownloadPercent = 0;

            status.Progress += OnProgress;
            var path = await _showcase.GetMediaPath(item, status);

            // Close ran during the download without it throwing, so the method returns with
            // IsReady still false; finally still clears IsDownloading.
            if (cts.IsCancellationRequested)
                return;

            IsDownloading = false;

            var composition = ShowcaseComposer.Compose(path);
            var host = ContentHost;

            // The order is attach with fresh clocks, start the render loop, seek to the start,
            // then post play.
            host.Attach(composition, AttachMode.ResetAllClocks);
            host.StartRenderLoop();
            ObsidianPlayback.SeekToStartOfShownMedia(host, composition);
            host.Post(new PlayMessage());
            _audioDirty = true;
            IsReady = true;

            // The item is only marked as seen after setup succeeds and only when it has a
            // non-blank id.
            if (!string.IsNullOrWhiteSpace(item.Id))
                _showcase.MarkSeen(item.Id);
        }
        catch (OperationCanceledException)
        {
            // Closed during download; nothing to present.
        }
        catch (Exception ex)
        {
            Log.Warning("Failed to open showcase video.", LogAspect.Lifecycle, ex.ToString());
            ErrorMessage = "This video could not be played.";
        }
        finally
        {
            status.Progress -= OnProgress;
            IsDownloading = false;
        }

        // This local handler copies the status percentage into DownloadPercent while the download
        // runs.
        void OnProgress(object? sender, EventArgs e) => DownloadPercent = status.PercentComplete;
    }

    public async Task Close()
    {
        _cts?.Cancel();

        // Before the ready state, for example mid-download, there is nothing attached, so
        // cancelling is the only step.
        if (!IsReady)
            return;

        IsReady = false;
        IsPlaying = false;
        ContentHost.Post(new PauseMessage());
        ContentHost.Detach();
        await ContentHost.StopRenderLoop();
    }

    public void TogglePlayPause()
    {
        if (!IsReady)
            return;

        // Checks the host's live playback state rather than IsPlaying, which only updates on a
        // tick.
        if (ContentHost.Playback.PlaybackStatus.State == PlaybackState.Playing)
            ContentHost.Post(new PauseMessage());
        else
            ContentHost.Post(new PlayMessage());
    }

    public void Restart()
    {
        if (!IsReady)
            return;

        ContentHost.Post(new SeekMessage(TimeSpan.Zero));
        ContentHost.Post(new PlayMessage());
    }

    public void RequestClose()
    {
        Notifier.RaiseEvent(CloseRequested);
    }

    private void ContentHost_ClockTicked(object? sender, ClockSnapshot e)
    {
        if (_audioDirty && ContentHost.ActivePlayers.Count > 0)
        {
            _audioDirty = false;
            ApplyAudio();
        }

        // IsPlaying follows the host state once per tick.
        IsPlaying = ContentHost.Playback.PlaybackStatus.State == PlaybackState.Playing;

        if (e.PrimaryMedia is not { } clock)
            return;

        _duration = clock.Duration;

        // A position of 65 seconds with a duration of 125 seconds gives "01:05 / 02:05"; with no
        // duration it gives "01:05".
        var total = clock.Duration is { } d ? $" / {d:mm\\:ss}" : string.Empty;
        TimeText = $"{clock.Position:mm\\:ss}{total}";

        if (clock.Duration is { } dur && dur > TimeSpan.Zero)
        {
            _syncingScrub = true;
            try
            {
                // Dividing one TimeSpan by another gives a double fraction.
                ScrubFraction = Math.Clamp(clock.Position / dur, 0d, 1d);
            }
            finally
            {
                _syncingScrub = false;
            }
        }
    }

    private void ApplyAudio()
    {
        // Act on the active players directly so mute and volume apply immediately.
        foreach (var player in ContentHost.ActivePlayers)
        {
            player.SetMuted(IsMuted);
            // Volume is kept on a 0 to 100 scale and players take a fraction, so 100 becomes 1.0.
            player.SetVolume(Volume / 100f);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing first stops ticks from updating state during teardown.
        ContentHost.ClockTicked -= ContentHost_ClockTicked;

        await Close();

        // The host is only disposed when it implements IAsyncDisposable.
        if (ContentHost is IAsyncDisposable disposable)
            await disposable.DisposeAsync();

        GC.SuppressFinalize(this);
    }
}
