/*
 * Builds the read-only text of a feedback preview, showing what a submission will contain in four
 * sections: personal information, system information, error details and log files. The texts are
 * computed from Feedback once, as the view is appearing, so Feedback must be set before the dialog
 * is shown. The personal, error and log sections show a placeholder sentence when they would
 * otherwise be empty.
 */
using System.Text;
using OblaRo.Logging;
using Humanizer;

namespace OblaRo.ViewModels.Diagnostics;

[Service(
	CreationPolicy.PerDependency,
	typeof(IFeedbackPreviewViewModel))]
public class FeedbackPreviewViewModel : DialogViewModelBase, IFeedbackPreviewViewModel
{
	public FeedbackPreviewViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Feedback";
		YesOkCaption = "Close";
	}
	protected override void OnViewAppearing()
	{
		base.OnViewAppearing();
		if (Feedback is Feedback f)
		{
			PersonalInfo = GetPersonalInfo(f);
			SystemInfo = GetSystemInfo(f);
			ErrorInfo = GetErrorInfo(f);
			LogsInfo = GetLogsInfo(f);
		}
	}
	private static string GetPersonalInfo(Feedback feedback)
	{
		var sb = new StringBuilder();
		// Each line appears only when its value is present; blank or whitespace values are left
		// out.
		if (!string.IsNullOrWhiteSpace(feedback.Email))
			sb.AppendLine($"Email address: {feedback.Email} (optional)");
		if (feedback.FollowUpRequested)
			sb.AppendLine($"Follow-up email from OblaRo Support: requested (optional)");
		if (!string.IsNullOrWhiteSpace(feedback.LicenseKey))
			sb.AppendLine($"OblaRo License ID: {feedback.LicenseKey} (optional)");
		if (!string.IsNullOrWhiteSpace(feedback.InstallationId))
			sb.AppendLine($"OblaRo Installation ID: {feedback.InstallationId} (optional)");
		if (!string.IsNullOrWhiteSpace(feedback.InstanceId))
			sb.AppendLine($"OblaRo Instance ID: {feedback.InstanceId} (optional)");
		// The trailing line break is trimmed so the section ends on its last item.
		string s = sb.ToString().TrimEnd('\r', '\n');
		if (string.IsNullOrWhiteSpace(s))
			return "(no personal information will be included)";
		return s;
	}
	private static string GetSystemInfo(Feedback feedback)
	{
		var sb = new StringBuilder();

		// These seven items are always listed; only the display adapter lines depend on the system
		// report.
		sb.AppendLine("OblaRo version information (required)");
		sb.AppendLine("Operating system name and version (required)");
		sb.AppendLine(".NET runtime status: thread pool availability, runtime identifier (required)");
		sb.AppendLine("System memory status: total/available memory, etc (required)");
		sb.AppendLine("Current time zone setting (required)");
		sb.AppendLine("Time system was last booted (required)");
		sb.AppendLine("Time OblaRo was last launched (required)");

		var report = feedback.SystemReport;
		if (report is not null)
		{
			if (report.DisplayAdapters.Length > 0)
			{
				sb.AppendLine("List of display adapters and driver versions: (optional)");
				foreach (var da in report.DisplayAdapters)
					sb.AppendLine($"- {da.Name}, driver version {da.DriverVersion}");
			}
		}

		string s = sb.ToString().TrimEnd('\r', '\n');
		return s;
	}
	private static string GetErrorInfo(Feedback feedback)
	{
		var sb = new StringBuilder();
		var report = feedback.ErrorReport;
		if (report is not null)
		{
			// Each exception is written with its message and stack trace, followed by its inner
			// exceptions.
			foreach (var exception in report.Exceptions)
				AppendException(exception, sb);
		}
		string s = sb.ToString().TrimEnd('\r', '\n');
		if (string.IsNullOrWhiteSpace(s))
			return "(no error report will be included)";
		return s;
	}
	private static string GetLogsInfo(Feedback feedback)
	{
		var archive = feedback.LogArchive;
		// A missing archive and an archive with no files both show the placeholder.
		if (archive is null || archive.Files.Length == 0)
			return "(no log files will be included)";
		var sb = new StringBuilder();
		// Sizes are humanized with at most one decimal place; for example, 1536 bytes reads as 1.5
		// KB.
		sb.AppendLine($"Recent OblaRo log files, zipped ({archive.Content.Length.Bytes().Humanize("#.#")}): (optional)");
		foreach (var file in archive.Files)
			sb.AppendLine($"- {file.Name} ({file.Length.Bytes().Humanize("#.#")})");
		string s = sb.ToString().TrimEnd('\r', '\n');
		return s;
	}
	private static void AppendException(Exception ex, StringBuilder b)
	{
		// Recurses down the InnerException chain, outermost first, so nested causes follow their
		// wrapper.
		b.AppendLine(ex.Message);
		b.AppendLine(ex.StackTrace);
		var innerEx = ex.InnerException;
		if (innerEx is not null)
			AppendException(innerEx, b);
	}
	private string _personalInfo = string.Empty;
	public string PersonalInfo
	{
		get => _personalInfo;
		set => this.Notifier.SetProperty(ref _personalInfo, value);
	}
	private string _systemInfo = string.Empty;
	public string SystemInfo
	{
		get => _systemInfo;
		set => this.Notifier.SetProperty(ref _systemInfo, value);
	}
	private string _errorInfo = string.Empty;
	public string ErrorInfo
	{
		get => _errorInfo;
		set => this.Notifier.SetProperty(ref _errorInfo, value);
	}
	private string _logsInfo = string.Empty;
	public string LogsInfo
	{
		get => _logsInfo;
		set => this.Notifier.SetProperty(ref _logsInfo, value);
	}
	/// <summary>
	/// Starts as Feedback.Empty rather than null.
	/// </summary>
	private Feedback _feedback = Feedback.Empty;
	public Feedback Feedback
	{
		get => _feedback;
		// Setting it only raises the change notice; the section texts are rebuilt only when the
		// view next appears.
		set => this.Notifier.SetProperty(ref _feedback, value);
	}
}
