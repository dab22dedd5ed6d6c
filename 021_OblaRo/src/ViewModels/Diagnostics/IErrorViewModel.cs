namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Errors are added one at a time; details and exception are optional.
/// </summary>
public interface IErrorViewModel : IDialogViewModel
{
	/// <summary>
	/// Adds an error message to display.
	/// </summary>
	Task<bool> AddError(string message, string details = null, Exception exception = null);
}
