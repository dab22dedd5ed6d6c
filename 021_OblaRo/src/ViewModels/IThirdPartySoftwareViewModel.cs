using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Logging;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that presents the user with a list of third-party software included within
/// an OblaRo workstation application.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public partial interface IThirdPartySoftwareViewModel : IDialogViewModel
{
	/// <summary>
	/// Presents the licence of the given third-party software package from the list the dialog
	/// shows.
	/// </summary>
	void ShowLicense(ThirdPartySoftware software);
}
