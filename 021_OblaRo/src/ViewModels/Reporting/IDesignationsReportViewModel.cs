/*
 * Declares a designations report dialog that takes initial settings and case records and exposes
 * the output settings.
 */
namespace OblaRo.ViewModels.Reporting;

public interface IDesignationsReportViewModel : IDialogViewModel
{
	ReportTypeSettings InitialSettings { get; set; }
	ReportTypeSettings OutputSettings { get; }
	IReadOnlyArray<ICaseRecord> Records { get; set; }
}
