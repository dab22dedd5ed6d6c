/*
 * Collects error messages for display in a dialog. The user can browse them, copy them all as
 * text, or pass their exceptions to a feedback dialog as a bug report. AddError and CanClose
 * coordinate through SyncLock and a counter of adds in progress: no error is accepted once closing
 * has begun, and the dialog refuses to close while any add is still counted. ErrorMessageViewModel
 * holds one fixed message with its optional details and exception.
 */
using System.Collections.Immutable;
using System.Text;

namespace OblaRo.ViewModels.Diagnostics;

[Service(
	CreationPolicy.PerDependency,
	typeof(IErrorViewModel))]
/// <summary>Represents the Error view-model.</summary>
public class ErrorViewModel : DialogViewModelBase, IErrorViewModel
{
	private readonly Func<IFeedbackViewModel> _feedbackFactory;
	private readonly IAppDiagnostics _diag;

	/// <summary>Initializes a new instance of the <see cref="ErrorViewModel"/> class.</summary>
	/// <param name="feedbackFactory">The <see cref="Func{TResult}">factory</see> that will be used
	/// to create the feedback view-model for error reports.</param>
	/// <param name="diag">The application diagnostics.</param>
	/// <param name="viewModelContext">The view-model context that will be passed to the base constructor.</param>
	public ErrorViewModel(
		Func<IFeedbackViewModel> feedbackFactory,
		IAppDiagnostics diag,
		IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Error Details";
		_diag = diag;
		_feedbackFactory = feedbackFactory;
		Errors = [];
		SetViewSynchronizationEnabled(Errors);
	}
	/// <summary>
	/// The <see cref="Invokers.Command"/> that sends an error report.
	/// </summary>
	public async Task SendErrorReport()
	{
		if (!Globals.CanReportErrors)
			return;
		// Only errors that carry an exception are sent, and the feedback dialog is fixed to a bug
		// report.
		var ex = Errors
			.Select(e => e.Exception)
			.WhereNotNull()
			.ToImmutableArray();
		var vm = _feedbackFactory();
		vm.Exceptions = ex;
		vm.IsBugReport = true;
		vm.CanChangeFeedbackType = false;
		await vm.ShowDialog();
	}
	/// <summary>
	/// The <see cref="Invokers.Command"/> that copies all error details to the clipboard.
	/// </summary>
	public Task CopyAllToClipboard()
	{
		// Built on the thread pool; each error gives its message, then a Details line when details
		// are non-empty, then a blank line.
		return TaskHelper.InvokeOnThreadPool(async () =>
		{
			var sb = new StringBuilder();
			foreach (var d in Errors.ReadOnly)
			{
				sb.AppendLine(d.Message);
				if (!string.IsNullOrEmpty(d.Details))
					sb.AppendLine("Details: " + d.Details);
				sb.AppendLine();
			}
			await ViewModelContext.Clipboard.Set(sb.ToString());
			OblaRoContext.AppMessenger.Notify("Copied error details to the clipboard.");
		});
	}
	public async Task<bool> AddError(string message, string? details = null, Exception? exception = null)
	{
		bool added = false;
		try
		{
			// Checking the close state and raising the counter happen under one lock, so CanClose
			// cannot slip in between them.
			using (TimedLocker.Lock(SyncLock))
			{
				if (IsCloseRequested || IsClosing)
					return false;
				added = true;
				_addingErrors++;
			}
			OnPropertyChanged(nameof(IsAddingError));
			Errors.Add(new ErrorMessageViewModel(message, details, exception, ViewModelContext));
			OnPropertyChanged(nameof(HasMultipleErrors));
			// The counter stays raised for half a second after the error appears, so the dialog
			// cannot close in that window.
			await Task.Delay(500);
			return true;
		}
		catch (Exception)
		{
			// Any failure while adding reports false, and finally still lowers the counter.
			return false;
		}
		finally
		{
			// Only what this call incremented is decremented, so a call rejected for closing
			// leaves the counter untouched.
			if (added)
			{
				using (TimedLocker.Lock(SyncLock))
					_addingErrors--;
			}
			OnPropertyChanged(nameof(IsAddingError));
		}
	}
	protected override async Task<bool> CanClose(object? parameter)
	{
		using (TimedLocker.Lock(SyncLock))
		{
			if (IsAddingError)
				return false;
		}
		return await base.CanClose(parameter);
	}
	public ObservableList<ErrorMessageViewModel> Errors { get; }
	private ErrorMessageViewModel? _selectedError;
	public ErrorMessageViewModel? SelectedError
	{
		get { return _selectedError; }
		set
		{
			if (!this.Notifier.SetProperty(ref _selectedError, value))
				return;
			OnPropertyChanged(nameof(HasSelectedError));
			OnPropertyChanged();
		}
	}
	public bool HasSelectedError
		=> SelectedError is not null;
	private int _addingErrors;
	public bool IsAddingError
		=> _addingErrors > 0;
	public bool HasMultipleErrors
		=> Errors.Count > 1;
	private bool _showDetails;
	public bool ShowDetails
	{
		get { return _showDetails; }
		set
		{
			if (!this.Notifier.SetProperty(ref _showDetails, value))
				return;
			// Turning details on with nothing selected picks the first error, or null when the
			// list is empty.
			if (value && SelectedError is null)
				SelectedError = Errors.FirstOrDefault();
			OnPropertyChanged();
		}
	}
}
/// <summary>Represents a single error message view-model.</summary>
public class ErrorMessageViewModel : ViewModelBase
{
	public ErrorMessageViewModel(string message, string? details, Exception? exception, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		Message = message;
		Details = details;
		Exception = exception;
	}
	public override string ToString()
		=> Message;
	public string Message { get; }
	public string? Details { get; }
	public Exception? Exception { get; }
	public bool HasDetails => !string.IsNullOrWhiteSpace(Details);
}
