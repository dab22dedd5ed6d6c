using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to manage the list of labels of records and media.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IEditLabelFieldViewModel : IDialogViewModel
{
	/// <summary>
	/// Defines a label for a record or media.
	/// </summary>
	LabelField Field { get; set; }
}
