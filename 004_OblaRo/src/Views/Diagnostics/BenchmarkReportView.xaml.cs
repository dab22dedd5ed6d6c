using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

/// <summary>
/// Displays a benchmark report in a modal window with selectable text.
/// </summary>
[ServiceRegistration(CreationPolicy.Any)]
public partial class BenchmarkReportView : BenchmarkReportViewBase
{
    /// <inheritdoc />
    public BenchmarkReportView()
    {
        // Loads the XAML tree and wires the button's click handler; ReportBox stays null until
        // this runs.
        InitializeComponent();
    }

    private void HandleCopyToClipboardClick(object sender, RoutedEventArgs e) => ViewModel?.CopyToClipboard().HandleFaulted(LogAspect.View);
}
