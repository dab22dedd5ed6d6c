using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Logging;
using System;
using System.ComponentModel.DataAnnotations;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents the view model for a dialog that prompts the user for a <see cref="DateTime"/> value.
/// </summary>

public interface IDateTimePromptDialogViewModel : IPromptDialogViewModel
{
	/// <summary>
	/// The prompted value, typed as a DateTime alongside the text Value of the base prompt.
	/// </summary>
	DateTime DateTimeValue { get; set; }
}
