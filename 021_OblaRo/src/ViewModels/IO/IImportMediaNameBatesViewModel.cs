using OblaRo.Collections;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels.IO;

/// <summary>
/// Imports media name and Bates information.
/// </summary>
public interface IImportMediaNameBatesViewModel : IDialogViewModel
{
	#region Properties
	/// <summary>
	/// Gets or sets the import format.
	/// </summary>
	ImportFormat Format { get; set; }

	/// <summary>
	/// Gets or sets the a collection of file paths.
	/// </summary>
	IReadOnlyArray<string> Paths { get; set; }

	/// <summary>
	/// Gets or sets the case
	/// </summary>
	IParentRecord ImportParent { get; set; }
	#endregion
}
