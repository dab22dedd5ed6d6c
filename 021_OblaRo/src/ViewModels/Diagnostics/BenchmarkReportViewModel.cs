/*
 * Holds the benchmark report text for a dialog and copies it to the clipboard on request. After a
 * successful copy it posts a confirmation through the app messenger.
 */
namespace OblaRo.ViewModels.Diagnostics;

using Autofac;
using OblaRo.Messaging;
using OblaRo.Services;
using System.Threading.Tasks;

/// <summary>
/// View model for the presentation benchmark report dialog.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IBenchmarkReportViewModel))]
public sealed class BenchmarkReportViewModel : DialogViewModelBase, IBenchmarkReportViewModel
{
    private string _reportText;

    public BenchmarkReportViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        this.DisplayName = "Presentation Benchmark";
    }

    public string ReportText
    {
        get =>
            _reportText;
        // Routed through the notifier so that bound views learn of the new text.
        set =>
            this.Notifier.SetProperty(ref _reportText, value);
    }

    public async Task CopyToClipboard()
    {
        // A null or empty report skips both the copy and the notice.
        if (string.IsNullOrEmpty(this.ReportText))
        {
            return;
        }

        await this.ViewModelContext.Clipboard.Set(this.ReportText);

        // Sent only after the awaited clipboard write finishes.
        OblaRoContext.AppMessenger.Notify("Copied the benchmark report to the clipboard.");
    }
}
