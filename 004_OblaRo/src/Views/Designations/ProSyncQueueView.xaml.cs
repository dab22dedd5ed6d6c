/*
 * Code-behind for the sync queue window. Queue-level buttons call the view model after casting
 * ViewModel to the concrete ProSyncQueueViewModel, and do nothing if the cast fails. Video buttons
 * in each row instead find their queued item from the clicked element's DataContext and act on
 * that item's SelectedSegment. Opening the deposition drop-down resets the filters and focuses its
 * filter text box; pressing Enter in that box selects the first deposition and closes the menu.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using OblaRo.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration(CreationPolicy.Isolated)]
public partial class ProSyncQueueView : ProSyncQueueViewBase
{
    #region Construction

    public ProSyncQueueView() => InitializeComponent();

    #endregion

    #region Event Handlers

    /// <summary>
    /// Every Model-based handler depends on this cast, so a view model of any other type turns all
    /// of them into no-ops.
    /// </summary>
    private ProSyncQueueViewModel? Model => ViewModel as ProSyncQueueViewModel;

    /// <summary>
    /// The returned task is not awaited here; it is handed to HandleFaulted with the View log
    /// aspect, as in the other async handlers.
    /// </summary>
    private void HandleImportClick(object sender, RoutedEventArgs e) => Model?.ImportTranscripts().HandleFaulted(LogAspect.View);

    private void HandleRemoveClick(object sender, RoutedEventArgs e) => Model?.RemoveSelectedItem();

    private void HandleMoveUpClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedItemUp();

    private void HandleMoveDownClick(object sender, RoutedEventArgs e) => Model?.MoveSelectedItemDown();

    private void HandlePauseClick(object sender, RoutedEventArgs e) => Model?.PauseSyncNow().HandleFaulted(LogAspect.View);

    private void HandleStopClick(object sender, RoutedEventArgs e) => Model?.StopSyncNow().HandleFaulted(LogAspect.View);

    private void HandleStopAfterCurrentClick(object sender, RoutedEventArgs e) => Model?.StopSyncAfterCurrent();

    /// <summary>
    /// The video buttons sit in each queued deposition's row, so they act on that row's item and its chosen video.
    /// </summary>
    private static IProSyncQueueItemViewModel? ItemOf(object sender) => (sender as FrameworkElement)?.DataContext as IProSyncQueueItemViewModel;

    private void HandleAddVideosClick(object sender, RoutedEventArgs e) => ItemOf(sender)?.AddVideos().HandleFaulted(LogAspect.View);

    private void HandleRemoveVideoClick(object sender, RoutedEventArgs e)
    {
        // The handler needs both a row item and a selected video; if no segment is selected, the
        // click does nothing.
        if (ItemOf(sender) is { SelectedSegment: { } segment } item)
        {
            item.RemoveVideo(segment).HandleFaulted(LogAspect.View);
        }
    }

    private void HandleMoveVideoUpClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { SelectedSegment: { } segment } item)
        {
            item.MoveVideoUp(segment);
        }
    }

    private void HandleMoveVideoDownClick(object sender, RoutedEventArgs e)
    {
        if (ItemOf(sender) is { SelectedSegment: { } segment } item)
        {
            item.MoveVideoDown(segment);
        }
    }

    private void DepositionFilter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter takes the first entry of Depositions, if there is one, rather than an entry
            // chosen with the mouse.
            var depo = ViewModel?.Depositions?.FirstOrDefault();
            if (depo != null)
            {
                depo.IsSelected = true;
            }

            // The filter box lives inside a context menu, so closing that ancestor menu dismisses
            // the drop-down after the selection.
            var menu = (sender as DependencyObject)?
                .FindVisualAncestor<ContextMenu>();
            if (menu != null)
            {
                menu.IsOpen = false;
            }
        }
    }

    private void Depositions_DropDownOpened(object sender, EventArgs e)
    {
        // The filters are reset on each open, before the filter box is looked up.
        ViewModel?.ResetFilters();
        var textbox = (sender as SplitToggleButton)?
            .DropDownContextMenu?
            .FindVisualChildren<TextBox>(null, true)
            .FirstOrDefault();
        if (textbox != null)
        {
            // Focus is set through InvokeDelayed with 100 rather than directly within this
            // handler.
            this.InvokeDelayed(() => textbox.Focus(), 100);
        }
    }

    #endregion
}
