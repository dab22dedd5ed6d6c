/*
 * Code-behind for the presentation preferences page. Each "default" button calls the matching
 * reset on the view model, and the background-image buttons browse for or remove an image.
 * Handlers act only when the view model is a PresentationPreferencesViewModel. The first nine
 * resets and the image browse are passed to HandleFaulted, while the others are called directly.
 * Mouse-wheel input inside the page is re-raised on the outer ScrollViewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class PresentationPreferencesView : ScrollingViewBase<IPresentationPreferencesViewModel>
{
    #region Constructors

    public PresentationPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors

    #region Event Handlers

    /// <summary>
    /// Null for any other view model implementation, and then every handler below does nothing.
    /// </summary>
    private PresentationPreferencesViewModel? Model => ViewModel as PresentationPreferencesViewModel;

    /// <summary>
    /// The click handler is void, so the returned task is passed to HandleFaulted with the View log
    /// aspect instead of being awaited.
    /// </summary>
    private void HandlePresentationDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePresentationDefaultClick().HandleFaulted(LogAspect.View);

    private void HandlePlaybackModeDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePlaybackModeDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleWaveformDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleWaveformDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleAnnotationsDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleAnnotationsDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleNudgeDegreesDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleNudgeDegreesDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleToolbarDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleToolbarDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleStatusBarDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleStatusBarDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleBackgroundDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleBackgroundDefaultClick().HandleFaulted(LogAspect.View);

    private void HandleMediaLayoutDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleMediaLayoutDefaultClick().HandleFaulted(LogAspect.View);

    /// <summary>
    /// From here through the pixel-count reset, the view model methods are called directly, with no
    /// HandleFaulted.
    /// </summary>
    private void HandlePresentationBorderDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePresentationBorderDefaultClick();

    private void HandlePresentationUndoHistoryDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePresentationUndoHistoryDefaultClick();

    private void HandleSplitScreenGapDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleSplitScreenGapDefaultClick();

    private void HandleScrollingPageGapDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleScrollingPageGapDefaultClick();

    private void HandleRenderQualityDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleRenderQualityDefaultClick();

    private void HandleFramesPerSecondDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleFramesPerSecondDefaultClick();

    private void HandlePresentationMaxVerticalResolutionDefaultClick(object sender, RoutedEventArgs e) => Model?.HandlePresentationMaxVerticalResolutionDefaultClick();

    private void HandleCaptureVerticalResolutionDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleCaptureVerticalResolutionDefaultClick();

    private void HandleMediaMaxPixelCountDefaultClick(object sender, RoutedEventArgs e) => Model?.HandleMediaMaxPixelCountDefaultClick();

    /// <summary>
    /// Browsing returns a task, so it is passed to HandleFaulted like the resets above.
    /// </summary>
    private void HandleBrowseForBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.BrowseForBackgroundImage().HandleFaulted(LogAspect.View);

    private void HandleRemoveBackgroundImageClick(object sender, RoutedEventArgs e) => Model?.RemoveBackgroundImage();

    /// <summary>
    /// Copies the wheel event and raises it as MouseWheelEvent on the ScrollViewer that sent the
    /// preview, so that viewer scrolls even when the pointer is over a child. The sender must be a
    /// ScrollViewer, or the cast throws InvalidCastException.
    /// </summary>
    private void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = e.Source,
        };

        ((ScrollViewer)sender).RaiseEvent(eventArg);
        // Marking the preview handled stops child controls from also acting on the original wheel
        // event.
        e.Handled = true;
    }

    #endregion Event Handlers
}
