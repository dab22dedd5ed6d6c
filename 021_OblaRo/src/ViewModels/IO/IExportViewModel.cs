using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.Models;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// Converts cases to alternative file formats.
/// </summary>
public interface IExportViewModel : IDialogViewModel
{
	#region Properties
	/// <summary>
	/// Gets or sets the default export format.
	/// </summary>
	ExportFormat Format { get; set; }

	/// <summary>
	/// Gets or sets the data records to export.
	/// </summary>
	IReadOnlyArray<ICaseRecord> Records { get; set; }

	/// <summary>
	/// Gets the output folder path.
	/// </summary>
	string OutputFolderPath { get; }
	#endregion
}
