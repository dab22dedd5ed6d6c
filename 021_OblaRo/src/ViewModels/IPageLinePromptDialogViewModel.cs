using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Logging;
using OblaRo.Media;
using System.ComponentModel.DataAnnotations;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models that represent a dialog that prompts the user for a page-line value.
/// </summary>
public interface IPageLinePromptDialogViewModel : IPromptDialogViewModel
{
	/// <summary>
	/// Upper and lower bounds of the page-line value.
	/// </summary>
	PageLine Maximum { get; set; }
	PageLine Minimum { get; set; }

	/// <summary>
	/// Number of lines in a page for this prompt.
	/// </summary>
	int LinesPerPage { get; set; }
	PageLine PageLineValue { get; set; }
	/// <summary>
	/// Page and line text fields the user edits.
	/// </summary>
	string PageText { get; set; }
	string LineText { get; set; }
}
