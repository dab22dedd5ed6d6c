namespace OblaRo.ViewModels.IO;

/// <summary>
/// Import dialog for an OblaRo package file.
/// </summary>
public interface IImportPackageViewModel : IDialogViewModel
{
	/// <summary>
	/// Gets or sets whether to include documents.
	/// </summary>
	bool IncludeDocuments { get; set; }

	/// <summary>
	/// Gets or sets whether to include audiovisuals.
	/// </summary>
	bool IncludeAudiovisuals { get; set; }

	/// <summary>
	/// Gets or sets whether to include treatments.
	/// </summary>
	bool IncludeTreatments { get; set; }

	/// <summary>
	/// Gets or sets whether to include notebooks.
	/// </summary>
	bool IncludeNotebooks { get; set; }

	/// <summary>
	/// Gets or sets whether to include designation lists.
	/// </summary>
	bool IncludeDesignationLists { get; set; }

	/// <summary>
	/// Gets or sets whether to include media scripts.
	/// </summary>
	bool IncludeMediaScripts { get; set; }

	/// <summary>
	/// Gets or sets whether documents can be included.
	/// </summary>
	bool CanIncludeDocuments { get; set; }

	/// <summary>
	/// Gets or sets whether audiovisuals can be included.
	/// </summary>
	bool CanIncludeAudiovisuals { get; set; }

	/// <summary>
	/// Gets or sets whether treatments can be included.
	/// </summary>
	bool CanIncludeTreatments { get; set; }

	/// <summary>
	/// Gets or sets whether notebooks can be included.
	/// </summary>
	bool CanIncludeNotebooks { get; set; }

	/// <summary>
	/// Gets or sets whether designation lists can be included.
	/// </summary>
	bool CanIncludeDesignationLists { get; set; }

	/// <summary>
	/// Gets or sets whether media scripts can be included.
	/// </summary>
	bool CanIncludeMediaScripts { get; set; }

	/// <summary>
	/// Gets or sets the prompt to display.
	/// </summary>
	string Prompt { get; set; }
}
