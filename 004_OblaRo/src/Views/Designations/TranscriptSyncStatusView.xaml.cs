/*
 * Code-behind for a dockable status view. It copies the grid's selection into the view model's
 * SelectedDepositions and sends each button click to an async view-model operation. The returned
 * task is not awaited; it is handed to HandleFaulted with LogAspect.View. Every handler goes
 * through Model, so when the attached view model is not the concrete
 * TranscriptSyncStatusViewModel, each event does nothing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

[ServiceRegistration]
[DockablePresentation(Position = DockPosition.BottomLeft)]
public partial class TranscriptSyncStatusView : TranscriptSyncStatusViewBase {
    #region Constructors

    public TranscriptSyncStatusView() => InitializeComponent();
    #endregion

    /// <summary>
    /// This is null when no view model is attached or when the attached one is a different
    /// ITranscriptSyncStatusViewModel implementation. Every handler below then does nothing.
    /// </summary>
    private TranscriptSyncStatusViewModel? Model => ViewModel as TranscriptSyncStatusViewModel;

    /// <summary>
    /// The grid's selection is not bound, so the view model is given it as it changes.
    /// </summary>
    private void HandleSelectionChanged(object sender, SelectionChangedEventArgs e)
        => Model?.SelectedDepositions.SetItems(TranscriptGrid.SelectedItems.OfType<TranscriptSyncStatusItemViewModel>().ToArray());

    /// <summary>
    /// The click handler returns at once without waiting for the operation. Faults from the task
    /// reach HandleFaulted under the View log aspect rather than the event caller.
    /// </summary>
    private void HandleAutoSyncSelectedClick(object sender, RoutedEventArgs e) => Model?.AutoSyncSelected().HandleFaulted(LogAspect.View);

    private void HandleStopAutoSyncClick(object sender, RoutedEventArgs e) => Model?.StopAutoSync().HandleFaulted(LogAspect.View);

    private void HandleRefreshClick(object sender, RoutedEventArgs e) => Model?.Refresh().HandleFaulted(LogAspect.View);

    private void HandleLoadHistoryClick(object sender, RoutedEventArgs e) => Model?.LoadHistoryForSelected().HandleFaulted(LogAspect.View);

    private void HandleLoadHistoryForAllClick(object sender, RoutedEventArgs e) => Model?.LoadHistoryForAll().HandleFaulted(LogAspect.View);

    private void HandleDeleteHistoryClick(object sender, RoutedEventArgs e) => Model?.DeleteHistoryForSelected().HandleFaulted(LogAspect.View);

    private void HandleCopySelectedClick(object sender, RoutedEventArgs e) => Model?.CopySelectedToClipboard().HandleFaulted(LogAspect.View);

    private void HandleCopySelectedWithHistoryClick(object sender, RoutedEventArgs e) => Model?.CopySelectedWithHistoryToClipboard().HandleFaulted(LogAspect.View);

    private void HandleCopyAllClick(object sender, RoutedEventArgs e) => Model?.CopyAllToClipboard().HandleFaulted(LogAspect.View);

    private void HandleCopyAllWithHistoryClick(object sender, RoutedEventArgs e) => Model?.CopyAllWithHistoryToClipboard().HandleFaulted(LogAspect.View);
}

/// <summary>
/// WPF partial classes backed by XAML cannot be generic themselves, so this non-generic class
/// closes DockableViewBase over the interface. That gives ViewModel its
/// ITranscriptSyncStatusViewModel type.
/// </summary>
public abstract class TranscriptSyncStatusViewBase : DockableViewBase<ITranscriptSyncStatusViewModel>;
