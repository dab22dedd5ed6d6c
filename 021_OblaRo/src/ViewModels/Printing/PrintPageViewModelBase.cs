/*
 * Turns a page size and margins given in inches into a scaled on-screen page preview. The page
 * size, margin and preview size setters all end in RefreshPage. RefreshPage fits the page inside
 * the preview area, scales the margins by the same factor, and derives the content area. Page
 * dimensions and margins are raised as changed at once. The canvas AvailableSize is set later,
 * through a throttled call to RefreshContent. Nothing is computed until the view is shown, and
 * OnViewAppeared then refreshes both the page and the content directly.
 */
using OblaRo.Devices;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Drawing;

namespace OblaRo.ViewModels.Printing;

public abstract class PrintPageViewModelBase : CanvasViewModel, IPrintPageViewModelBase
{
    private float _previewWidth = 330f;
    private float _previewHeight = 440f;

    public PrintSettings Settings { get; } = new();

    protected float PageWidthInches { get; private set; }

    protected float PageHeightInches { get; private set; }

    protected float PageMarginBottomInches { get; private set; }

    protected float PageMarginTopInches { get; private set; }

    protected float PageMarginLeftInches { get; private set; }

    protected float PageMarginRightInches { get; private set; }

    protected float PagePreviewScale { get; private set; }

    public float ContentWidth { get; private set; }

    public float ContentHeight { get; private set; }

    public float PageWidth { get; private set; }

    public float PageHeight { get; private set; }

    public Thickness PageMargin { get; private set; }

    public float PreviewWidth
    {
        get => _previewWidth;
        set
        {
            // Non-positive sizes are dropped, and the page is refreshed only when SetProperty
            // reports a real change.
            if (value <= 0f) return;
            if (!Notifier.SetProperty(ref _previewWidth, value, nameof(PreviewWidth)))
                return;
            OnPreviewSizeChanged();
        }
    }

    public float PreviewHeight
    {
        get => _previewHeight;
        set
        {
            if (value <= 0f) return;
            if (!Notifier.SetProperty(ref _previewHeight, value, nameof(PreviewHeight)))
                return;
            OnPreviewSizeChanged();
        }
    }

    /// <summary>
    /// Gets or sets the printer to print with - required for preview.
    /// This is intentionally not an injected prarameter to allow the service to be configured.
    /// </summary>
    public IPrinter Printer { get; set; } = default!;

    protected PrintPageViewModelBase(IPrintViewModelContext printContext)
        : base(printContext)
    {
        DisplayName = "Print Page";

        // Defaults to an 8.5 by 11 inch page with half-inch margins; before the view is shown
        // these calls only store the values.
        SetPageSize(8.5f, 11f);
        SetPageMargin(.5f, .5f, .5f, .5f);

        IsInteractionEnabled = false;
    }

    public void SetPageSize(float widthInches, float heightInches)
    {
        PageWidthInches = widthInches;
        PageHeightInches = heightInches;

        // Passing default gives a throttle delay of 0 ms for the content refresh.
        RefreshPage(default);
    }

    public void SetPageMargin(float leftInches, float topInches, float rightInches, float bottomInches)
    {
        PageMarginLeftInches = leftInches;
        PageMarginTopInches = topInches;
        PageMarginRightInches = rightInches;
        PageMarginBottomInches = bottomInches;

        RefreshPage(default);
    }

    protected void RefreshPage(int contentRefreshDelayMilliseconds = 500)
    {
        // Calls made before the view is shown, including those from the constructor, leave the
        // scaled values unset.
        if (!IsShown)
            return;

        // Fitting uses each preview dimension reduced by 32.
        var previewWidth = this.PreviewWidth - 32f;
        var previewHeight = this.PreviewHeight - 32f;

        // The smaller ratio fits the whole page. With the default 330 by 440 preview, the area is
        // 298 by 408, and 298/8.5 ≈ 35.06 beats 408/11 ≈ 37.09. That gives a 298 by ≈385.6 page,
        // ≈17.5 margins, and ≈262.9 by ≈350.6 content.
        PagePreviewScale = Math.Min(previewWidth / PageWidthInches, previewHeight / PageHeightInches);
        PageMargin = new(
            PagePreviewScale * PageMarginLeftInches,
            PagePreviewScale * PageMarginTopInches,
            PagePreviewScale * PageMarginRightInches,
            PagePreviewScale * PageMarginBottomInches);
        PageWidth = PageWidthInches * PagePreviewScale;
        PageHeight = PageHeightInches * PagePreviewScale;
        ContentWidth = PageWidth - PageMargin.Horizontal;
        ContentHeight = PageHeight - PageMargin.Vertical;

        // ContentWidth and ContentHeight raise no notification here; they reach the canvas through
        // RefreshContent.
        OnPropertyChanged(nameof(PageWidth));
        OnPropertyChanged(nameof(PageHeight));
        OnPropertyChanged(nameof(PageMargin));

        // Update the drawing canvas async to give the preview a chance to redraw
        Notifier.InvokeThrottled(RefreshContent, contentRefreshDelayMilliseconds, false);
    }

    protected void RefreshContent()
    {
        // The content area in preview units becomes the canvas AvailableSize.
        AvailableSize = new(ContentWidth, ContentHeight);
    }

    /// <summary>
    /// Called when control binding occurs.
    /// </summary>
    protected override void OnViewAppeared()
    {
        base.OnViewAppeared();

        // Make sure white fill is set
        if (ActiveCanvas is { } canvas)
        {
            canvas.Style.Fill = Brushes.SolidWhite;
        }

        // Refreshes the page, then applies the content at once instead of waiting for the
        // throttled call.
        RefreshPage(default);
        RefreshContent();
    }

    protected void OnPreviewSizeChanged()
    {
        // A preview resize updates the page immediately but delays the content update by 500 ms.
        RefreshPage(500);
    }

    protected override void OnAvailableSizeChanged()
    {
        // Renders at twice the content size, so ≈262.9 by ≈350.6 gives ≈525.9 by ≈701.2.
        AvailableResolution = AvailableSize * 2f;
    }
}
