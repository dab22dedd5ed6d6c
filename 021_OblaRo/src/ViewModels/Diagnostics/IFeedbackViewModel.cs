using System.Collections.Immutable;
using OblaRo.Logging;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Interface for users to provide feedback to the OblaRo developers.
/// </summary>
public interface IFeedbackViewModel : IDialogViewModel
{
	#region Properties
	/// <summary>
	/// Gets or sets the array of feedback types.
	/// </summary>
	IReadOnlyList<FeedbackType> FeedbackTypes { get; }

	/// <summary>
	/// Gets or sets the currently selected feedback type.
	/// </summary>
	FeedbackType SelectedFeedbackType { get; set; }

	/// <summary>
	/// Gets or sets the e-mail address of the user.
	/// </summary>
	string Email { get; set; }

	/// <summary>
	/// Gets or sets whether the user would like the OblaRo team to get back to them.
	/// </summary>
	bool RequestFollowUp { get; set; }

	/// <summary>
	/// Gets or sets whether to include the license id in the mail.
	/// </summary>
	bool IncludeLicenseId { get; set; }

	/// <summary>
	/// Gets or sets the feedback details that the user has entered.
	/// </summary>
	string FeedbackDetail { get; set; }

	/// <summary>
	/// Gets or sets the list of exceptions associated with the feedback.
	/// </summary>
	ImmutableArray<Exception> Exceptions { get; set; }

	/// <summary>
	/// Gets or sets whether the feedback type can be changed.
	/// </summary>
	bool CanChangeFeedbackType { get; set; }

	/// <summary>
	/// Gets or sets whether to allow including the license id.
	/// </summary>
	bool CanIncludeLicenseId { get; set; }

	/// <summary>
	/// Gets or sets whether the feedback type is a bug report.
	/// </summary>
	bool IsBugReport { get; set; }

	/// <summary>
	/// Gets or sets whether the feedback type is a feature request.
	/// </summary>
	bool IsFeatureRequest { get; set; }

	/// <summary>
	/// Gets or sets whether the feedback type is general feedback.
	/// </summary>
	bool IsGeneralFeedback { get; set; }

	/// <summary>
	/// Gets whether there is at least one exception.
	/// </summary>
	bool HasException { get; }
	#endregion
}
