using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// Exports videos.
/// </summary>
public interface IVideoExportViewModel : IDialogViewModel
{
	#region Properties
	/// <summary>
	/// Gets or sets the records to export.
	/// </summary>
	IReadOnlyArray<ICaseRecord> Records { get; set; }

	/// <summary>
	/// Gets the output folder path.
	/// </summary>
	string OutputFolderPath { get; }
	#endregion
}
