using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.Drawing;
using System.Linq;
using System.Runtime.Intrinsics.Arm;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to choose a color from a list.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IEditColorViewModel : IDialogViewModel
{

	/// <summary>
	/// The user's choice for the color in the program's <see cref="Color"/> object type.
	/// </summary>
	Color? SelectedColor { get; set; }

	/// <summary>
	/// The list of colors that may be chosen (and the current chosen color from the list, if any).
	/// </summary>
	ObservableList<Color> Colors { get; }
}
