using OblaRo.Devices;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Owns the read-only benchmark report surface.
/// </summary>
public interface IBenchmarkReportViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    /// <summary>
    /// Gets or sets the benchmark report text.
    /// </summary>
    string ReportText { get; set; }

    /// <summary>
    /// Copies the benchmark report text to the system clipboard.
    /// </summary>
    Task CopyToClipboard();
}
