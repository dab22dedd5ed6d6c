using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using System.IO;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to create a new OblaRo case.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface INewCaseViewModel : IDialogViewModel
{
	/// <summary>
	/// Lets the user choose the folder in which the new case is created.
	/// </summary>
	Task BrowseForCaseFolder();

	/// <summary>
	/// The case name, read-only to callers.
	/// </summary>
	string CaseName { get; }
	/// <summary>
	/// Folder path of the new case.
	/// </summary>
	string Path { get; }
	/// <summary>
	/// File extension of the case's database file.
	/// </summary>
	string DatabaseExtension { get; }
}
