using OblaRo.Logging;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Interface for feedback preview views.
/// </summary>
public interface IFeedbackPreviewViewModel : IDialogViewModel
{
	/// <summary>
	/// Gets or sets the feedback object being previewed.
	/// </summary>
	Feedback Feedback { get; set; }
}
