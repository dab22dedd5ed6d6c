using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// Exports images.
/// </summary>
public interface IImageExportViewModel : IDialogViewModel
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

	#region Methods
	/// <summary>
	/// Returns media records while Records holds case records, so the two lists need not match one
	/// to one.
	/// </summary>
	Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport();
	#endregion
}
