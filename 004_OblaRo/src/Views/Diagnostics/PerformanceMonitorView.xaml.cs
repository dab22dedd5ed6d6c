/*
 * Docked bottom pane whose buttons forward benchmark run, cancel and report-copy clicks to the
 * performance monitor view model.
 */
namespace OblaRo.Views.Diagnostics;

using System.Windows;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

[DockablePresentation( Position = DockPosition.Bottom, InsertAtBeginning = true, DesiredPaneHeight = 280 )]
[ServiceRegistration]
public partial class PerformanceMonitorView : DockableViewBase<IPerformanceMonitorViewModel>
{
    public PerformanceMonitorView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the view model is unset or is another IPerformanceMonitorViewModel implementation,
    /// and each handler then does nothing.
    /// </summary>
    private PerformanceMonitorViewModel? Model => ViewModel as PerformanceMonitorViewModel;

    /// <summary>
    /// The click handler does not await RunBenchmark, so its result goes to HandleFaulted with the
    /// View log aspect.
    /// </summary>
    private void HandleRunBenchmarkClick(object sender, RoutedEventArgs e) => Model?.RunBenchmark().HandleFaulted(LogAspect.View);

    private void HandleCancelBenchmarkClick(object sender, RoutedEventArgs e) => Model?.CancelBenchmark();

    private void HandleCopyReportClick(object sender, RoutedEventArgs e) => Model?.CopyReport();
}
