using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Spatial;
using OblaRo.ViewModels.Printing;

namespace OblaRo.Views.Printing;

/// <summary>
/// The print dialog: printer, copies and layout on the left, and the preview view model's canvas
/// showing the current page.
/// </summary>
[ServiceRegistration]
public partial class PrintDialogView : PrintDialogViewBase
{
    private Extent _previousRenderBounds;

    /// <summary>
    /// Initializes a new instance of the <see cref="PrintDialogView"/> class.
    /// </summary>
    public PrintDialogView()
        => InitializeComponent();

    private PrintDialogViewModel? Model => ViewModel as PrintDialogViewModel;

    /// <summary>
    /// The preview renders at the size its canvas takes; sizes within one unit of the last one
    /// sent are dropped.
    /// </summary>
    private void HandlePreviewLayoutUpdated(object? sender, EventArgs e)
    {
        if (Model?.PreviewModel is { } preview &&
            IsVisible &&
            PreviewCanvas.TryGetRenderBounds(out var renderBounds) &&
            !renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
        {
            _previousRenderBounds = renderBounds;
            preview.AvailableSize = renderBounds.Size;
        }
    }

    private void HandlePrinterPropertiesClick(object sender, RoutedEventArgs e) => Model?.HandlePrinterPropertiesClick();

    private void HandleEditFieldClick(object sender, RoutedEventArgs e) => Model?.EditSelectedField().HandleFaulted(LogAspect.View);

    private void HandlePreviousPageClick(object sender, RoutedEventArgs e) => Model?.HandlePreviousPreviewPageClick();

    private void HandleNextPageClick(object sender, RoutedEventArgs e) => Model?.HandleNextPreviewPageClick();

    private void HandleSaveToPdfClick(object sender, RoutedEventArgs e) => Model?.SaveToPdf().HandleFaulted(LogAspect.View);

    private void HandleYesClick(object sender, RoutedEventArgs e) => CloseVM(OblaRo.DialogResult.Ok);

    private void HandleCancelClick(object sender, RoutedEventArgs e) => CloseVM(OblaRo.DialogResult.Cancel);
}

/// <summary>
/// Defines base class for all <see cref="PrintDialogView"/> types. The print dialog's view model is a
/// dialog of <see cref="DialogResult"/> without being an <see cref="ViewModels.IDialogViewModel"/>.
/// </summary>
public abstract class PrintDialogViewBase : DialogViewBase<IPrintDialogViewModel, DialogResult>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PrintDialogViewBase"/> class.
    /// </summary>
    protected PrintDialogViewBase()
    {
    }
}
