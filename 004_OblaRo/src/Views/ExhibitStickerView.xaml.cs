/*
 * Code-behind for the exhibit sticker dialog: each button handler forwards to the
 * ExhibitStickerViewModel, and layout updates pass the preview canvas's rendered size to that
 * model's stamper preview. Model casts ViewModel, so under another view model type every handler
 * does nothing.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The exhibit sticker dialog: the sticker's templates, fields and style, and a preview of the
/// stamped pages.
/// </summary>
[ServiceRegistration]
public partial class ExhibitStickerView : ExhibitStickerViewBase
{
    /// <summary>
    /// The last bounds sent to the preview; new bounds are compared with these, not with the
    /// previous layout pass, so small shifts that add up past one unit are still sent.
    /// </summary>
    private Extent _previousRenderBounds;

    public ExhibitStickerView()
    {
        InitializeComponent();
    }

    private ExhibitStickerViewModel? Model => ViewModel as ExhibitStickerViewModel;

    /// <summary>
    /// The preview renders at the size its canvas takes; sizes within one unit of the last one
    /// sent are dropped.
    /// </summary>
    private void HandlePreviewLayoutUpdated(object? sender, EventArgs e)
    {
        // A hidden dialog, a missing preview model or a canvas without render bounds sends
        // nothing, and the stored bounds stay as they were.
        if (Model?.StamperPreviewModel is { } preview &&
            IsVisible &&
            PreviewCanvas.TryGetRenderBounds(out var renderBounds) &&
            !renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
        {
            // Stored before the size is set, so a layout pass that the new size triggers compares
            // against these bounds and stops there.
            _previousRenderBounds = renderBounds;
            preview.AvailableSize = renderBounds.Size;
        }
    }

    /// <summary>
    /// The returned tasks are not awaited; HandleFaulted logs their faults under the view aspect
    /// instead.
    /// </summary>
    private void HandleSaveTemplateClick(object sender, RoutedEventArgs e) => Model?.SaveNewTemplate().HandleFaulted(LogAspect.View);

    private void HandleRenameTemplateClick(object sender, RoutedEventArgs e) => Model?.RenameCurrentTemplate().HandleFaulted(LogAspect.View);

    private void HandleDeleteTemplateClick(object sender, RoutedEventArgs e) => Model?.DeleteSelectedTemplate().HandleFaulted(LogAspect.View);

    private void HandleImportClick(object sender, RoutedEventArgs e) => Model?.Import().HandleFaulted(LogAspect.View);

    private void HandleExportClick(object sender, RoutedEventArgs e) => Model?.Export().HandleFaulted(LogAspect.View);

    private void HandleResetClick(object sender, RoutedEventArgs e) => Model?.Reset().HandleFaulted(LogAspect.View);

    private void HandleAddFieldClick(object sender, RoutedEventArgs e) => Model?.AddField();

    private void HandleRemoveFieldClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedField();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedDown();

    private void HandlePreviousPageClick(object sender, RoutedEventArgs e) => Model?.HandlePreviousPreviewPageClick();

    private void HandleNextPageClick(object sender, RoutedEventArgs e) => Model?.HandleNextPreviewPageClick();
}

public abstract class ExhibitStickerViewBase : DialogViewBase<IExhibitStickerViewModel>
{
    protected ExhibitStickerViewBase() { }
}
