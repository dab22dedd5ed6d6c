using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Logging;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models that represent dialog that prompts the user for a
/// numeric value.
/// </summary>
public interface INumericPromptDialogViewModel :
	IPromptDialogViewModel
{
    /// <summary>
    /// The maximum number of decimal places the dialog allows.
    /// </summary>
    int AllowedDecimalPlaces { get; set; }

    /// <summary>
    /// The maximum value allowed by dialog.
    /// </summary>
    decimal Maximum { get; set; }

	/// <summary>
	/// The minimum value allowed by the dialog
	/// </summary>
	decimal Minimum { get; set; }

	/// <summary>
	/// The numeric value the dialog represents.
	/// </summary>
	decimal NumericValue { get; set; }
}
