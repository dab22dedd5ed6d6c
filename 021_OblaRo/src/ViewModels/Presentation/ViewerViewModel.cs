using CommunityToolkit.Mvvm.Input;
using OblaRo.Commands;
using OblaRo.Commands.Playback;
using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// The viewer: the operator's own view of the presentation content. Off air it shows the presentation context's
/// viewer content through the viewer host; on air the context hands it the presentation content and host. It can
/// show a native file in place of its content, and jumps to a record by the media ID typed into its go-to box.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IViewerViewModel))]
public class ViewerViewModel : PresentationViewModelBase, IViewerViewModel
{
    private IFilesystemItem? _nativeItem;
    private string? _goToText;

    public ViewerViewModel(IPresentationContext presentationContext)
        : base(presentationContext.ViewerContent, presentationContext.ViewerHost, presentationContext)
    {
        TuningModel = CanvasContext.CreateTuningModel();
        // The transport buttons run the playback commands on this viewer, as their hotkeys do.
        TogglePlaybackShuttle = new AsyncRelayCommand(() => RunPlayback(CanPause ? Commands.Presentation.Pause : Commands.Presentation.Play));
        ToggleReverse = new AsyncRelayCommand(() => RunPlayback(PlaybackState == ViewerPlaybackState.PlayingBackward
            ? Commands.Presentation.Pause : Commands.Presentation.FastReverse));
        ToggleMute = new RelayCommand(() => IsMuted = !IsMuted);
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SelectedPlaybackRate))
                OnPropertyChanged(nameof(HasPlaybackRateVariance));
            else if (e.PropertyName == nameof(CanPause))
            {
                OnPropertyChanged(nameof(IsPlaying));
                OnPropertyChanged(nameof(PlaybackState));
            }
        };
    }

    public IAsyncRelayCommand TogglePlaybackShuttle { get; }

    public IAsyncRelayCommand ToggleReverse { get; }

    public IRelayCommand ToggleMute { get; }

    public bool IsPlaying => CanPause;

    public bool HasPlaybackRateVariance => SelectedPlaybackRate != 1f;

    /// <summary>Playing backward when the driving media shuttles at a negative rate.</summary>
    public ViewerPlaybackState PlaybackState
        => !CanPause ? ViewerPlaybackState.Paused
            : (Globals.HasFeature_Obsidian ? ContentHost is not null && ObsidianPlayback.GetShuttleRate(this) < 0f : Content?.Timeline?.Speed < 0f)
                ? ViewerPlaybackState.PlayingBackward
                : ViewerPlaybackState.Playing;

    private async Task RunPlayback(ICommand<ICanvasViewModel> command)
    {
        await command.Execute(this);
        OnPropertyChanged(nameof(CanPlay));
        OnPropertyChanged(nameof(CanPause));
    }

    /// <summary>The viewer's tool bar shows the buttons its own settings name.</summary>
    public override IPresentationToolbarSettings ToolbarSettings => Settings.ViewerToolbarSettings;

    protected override ScrubPreviewSize ScrubPreviewSetting => Settings.ViewerScrubPreview;

    protected override string ScrubPreviewSettingName => nameof(Settings.ViewerScrubPreview);

    /// <summary>Shows the record whose media ID is the go-to text, from its beginning; text that names no record does nothing.</summary>
    public async Task GoToSelectedRecord()
    {
        if (!ViewModelContext.Case.TryHold(out var caseContext))
            return;

        using (caseContext)
        {
            if (await PresentationSceneReader.ResolveRecord(GoToText?.Trim(), caseContext.Repository) is not { } record)
                return;

            HideNativeHelp();
            var change = await PresentationCommandHelper.ShowMedia(record, this, showInMediaBar: false);
            this.AddUndoAction(change, new UserAction(UserActionType.MediaShown, record.Barcode));
        }
    }

    public Task ShowNativeHelp(IFilesystemItem nativeItem)
    {
        NativeItem = nativeItem;
        return Task.CompletedTask;
    }

    public void HideNativeHelp() => NativeItem = null;

    public IFilesystemItem? NativeItem
    {
        get => _nativeItem;
        private set => Notifier.SetProperty(ref _nativeItem, value);
    }

    public ITuningViewModel TuningModel { get; }

    public string? GoToText
    {
        get => _goToText;
        set => Notifier.SetProperty(ref _goToText, value);
    }

    public IUndoService ViewerUndoService => UndoService;
}
