using CommunityToolkit.Mvvm.Input;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with an interactive file browser view for use in OblaRo workstation applications.
/// </summary>
public interface IFileBrowserViewModel :
	IDockableViewModel,
	ICloseableViewModel,
	ITreeViewModel
{
	/// <summary>
	/// Clears all directory and file view models and reloads the file browser tree.
	/// </summary>
	Task Reload();

	/// <summary>
	/// The root view model of the file browser tree.
	/// </summary>
	IFilesystemRootViewModel TreeRoot { get; }
}
