/*
 * Code-behind for the automatic sync panel: each click handler forwards to an AutoSyncViewModel
 * method, reached by casting the bound view model. Expand, collapse, hiding advanced settings and
 * showing the begin-sync step are called plainly. Credit management and the sync lifecycle calls
 * (start, queue, dequeue, stop, pause, resume, discard) pass their result to HandleFaulted, tagged
 * with LogAspect.View. No handler checks sync state itself before calling.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncView : AutoSyncViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncView"/> class.
    /// </summary>
    public AutoSyncView()
        => InitializeComponent();

    /// <summary>
    /// Null when the bound view model is not an AutoSyncViewModel, in which case every handler
    /// below does nothing.
    /// </summary>
    private AutoSyncViewModel? Model => ViewModel as AutoSyncViewModel;

    private void HandleExpandClick(object sender, RoutedEventArgs e) => Model?.SetExpanded();

    private void HandleCollapseClick(object sender, RoutedEventArgs e) => Model?.SetCollapsed();

    private void HandleHideAdvancedSettingsClick(object sender, RoutedEventArgs e) => Model?.HideAdvancedSettings();

    private void HandleManageCreditsClick(object sender, RoutedEventArgs e) => Model?.ManageProSyncCredits().HandleFaulted(LogAspect.View);

    private void HandleBeginSyncClick(object sender, RoutedEventArgs e) => Model?.ShowBeginSync();

    private void HandleSyncSelectedClick(object sender, RoutedEventArgs e) => Model?.StartSyncSelected().HandleFaulted(LogAspect.View);

    private void HandleSyncAllClick(object sender, RoutedEventArgs e) => Model?.StartSyncAll().HandleFaulted(LogAspect.View);

    /// <summary>
    /// Queue and dequeue, like the stop, pause, resume and discard handlers after them, hand the
    /// result to HandleFaulted and return without waiting on it.
    /// </summary>
    private void HandleQueueClick(object sender, RoutedEventArgs e) => Model?.QueueSync().HandleFaulted(LogAspect.View);

    private void HandleDequeueClick(object sender, RoutedEventArgs e) => Model?.DequeueSync().HandleFaulted(LogAspect.View);

    private void HandleStopClick(object sender, RoutedEventArgs e) => Model?.StopSync().HandleFaulted(LogAspect.View);

    private void HandlePauseClick(object sender, RoutedEventArgs e) => Model?.PauseSync().HandleFaulted(LogAspect.View);

    private void HandleResumeClick(object sender, RoutedEventArgs e) => Model?.ResumeSync().HandleFaulted(LogAspect.View);

    private void HandleDiscardClick(object sender, RoutedEventArgs e) => Model?.DiscardPausedSync().HandleFaulted(LogAspect.View);
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncView"/> types.
/// </summary>
public abstract class AutoSyncViewBase : ViewBase<IAutoSyncViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncViewBase"/> class.
    /// </summary>
    protected AutoSyncViewBase()
    {
    }
}
