/*
 * Drives a canvas that previews a page for stamping images. PreviewWidth, PreviewHeight and
 * PreviewScale each ignore values of zero or below and, when changed, call RefreshPage, which
 * multiplies width and height by the scale into ContentWidth and ContentHeight and sets
 * AvailableSize; OnAvailableSizeChanged then copies that into AvailableResolution. With the
 * defaults of 330 by 440 at scale 1 the available size is 330 by 440, and a scale of 2 gives 660
 * by 880. RefreshPage does nothing while the view is hidden, so showing the view recomputes the
 * sizes.
 */
using OblaRo.Drawing;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Spatial;

namespace OblaRo.ViewModels;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IImageStamperPreviewViewModel))]
public class ImageStamperPreviewViewModel
:
    CanvasViewModel,
    IImageStamperPreviewViewModel
{
    #region Fields
    private Size _elementSize;
    private float _previewWidth = 330;
    private float _previewHeight = 440;
    private float _previewScale = 1;
    #endregion


    #region Constructors
    public ImageStamperPreviewViewModel(IPresentationHost host, IImageStamperContext canvasContext)
        : base(host, canvasContext)
    {
        DisplayName = "Stamp Page";

        IsInteractionEnabled = true;
        IsDropAllowed = true;
        ContentHost.CropToContent = true;

        CanvasContext.Settings.UseDoubleClickToEraseAnnotations = false;
        CanvasContext.Settings.Aspect = Aspect.Empty;
        // Interaction starts with the selection tool, and the interaction controller is given the
        // canvas tool settings.
        CanvasContext.Settings.ToolSettings.Tool = PresentationTool.Select;
        ContentHost.InteractionController.ToolSettings = CanvasContext.Settings.ToolSettings;
    }
    #endregion


    #region Event Handlers
    protected void RefreshPage(int contentRefreshDelayMilliseconds = 500)
    {
        // While hidden, size changes are not applied; OnViewAppeared recomputes them.
        if (!IsShown)
        {
            return;
        }

        var width = PreviewWidth;
        var height = PreviewHeight;
        ContentWidth = width * PreviewScale;
        ContentHeight = height * PreviewScale;
        AvailableSize = new Size(ContentWidth, ContentHeight);
    }

    protected void RefreshContent()
    {
        // Reapplies the last computed content size without reading the preview values again, and
        // unlike RefreshPage it also runs while the view is hidden.
        AvailableSize = new Size(ContentWidth, ContentHeight);
    }


    protected override void OnViewAppeared()
    {
        // The render loop depends on the feature flag and is started before the base handling;
        // OnViewDisappeared stops it under the same flag after its base handling.
        if (Globals.HasFeature_Obsidian)
        {
            ContentHost.StartRenderLoop();
        }
        base.OnViewAppeared();
        // The white fill is set only when an active canvas exists.
        ActiveCanvas?.Style.Fill = Brushes.SolidWhite;
        // Recomputes the page size and available size once shown.
        RefreshPage();
    }

    protected override void OnViewDisappeared()
    {
        base.OnViewDisappeared();

        if (Globals.HasFeature_Obsidian)
        {
            ContentHost.StopRenderLoop();
        }
    }

    protected void OnPreviewSizeChanged()
    {
        RefreshPage();
    }

    protected override void OnAvailableSizeChanged()
    {
        AvailableResolution = AvailableSize;
    }
    #endregion


    #region Properties
    public new IPresentationHost? ContentHost => base.ContentHost;

    public float PreviewWidth
    {
        get => _previewWidth;
        set
        {
            if (value <= 0) return;
            if (!Notifier.SetProperty(ref _previewWidth, value, out _)) return;
            OnPreviewSizeChanged();
            OnPropertyChanged();
        }
    }

    public float PreviewHeight
    {
        get => _previewHeight;
        set
        {
            if (value <= 0) return;
            if (!Notifier.SetProperty(ref _previewHeight, value, out _)) return;
            OnPreviewSizeChanged();
            OnPropertyChanged();
        }
    }

    public float PreviewScale
    {
        get => _previewScale;
        set
        {
            if (value <= 0) return;
            if (!Notifier.SetProperty(ref _previewScale, value, out _)) return;
            OnPreviewSizeChanged();
            OnPropertyChanged();
        }
    }

    public float ContentWidth { get; private set; }

    public float ContentHeight { get; private set; }

    public Size ElementSize
    {
        get => _elementSize;
        set => Notifier.SetProperty(ref _elementSize, value);
    }
    #endregion
}
