using OblaRo.Commands.Presentation;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Presentation.Composition;
using OblaRo.Services;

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
    }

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
