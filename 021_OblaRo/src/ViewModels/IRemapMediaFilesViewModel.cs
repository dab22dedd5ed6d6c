using CommunityToolkit.Mvvm.ComponentModel;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to select any number of media files
/// and replace them with the likely new directory location and file name of a new version of those files.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IRemapMediaFilesViewModel : IDialogViewModel
{
	/// <summary>
	/// Interrogates an array of media records to prepare a router map for the user.
	/// </summary>
	/// <param name="records">An array of media records.</param>
	/// <returns>
	/// A task object represents the operation.
	/// </returns>
	Task SetMediaRecords(IReadOnlyArray<IMediaRecord> records);

	/// <summary>
	/// The collection of media files where the user chooses a new location so it may be replaced by the selected selected(s).
	/// </summary>
	IReadOnlyArray<RemappedMediaFileViewModel> RemappedFiles { get; }
}
