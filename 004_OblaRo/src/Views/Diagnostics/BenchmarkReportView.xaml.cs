using System.Windows;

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
}
