namespace OblaRo.ViewModels.IO;

/// <summary>
/// Confirms the export for .oblaro files.
/// </summary>
public interface IImportExportSettingsViewModel : IDialogViewModel, IOkCancelCaptionConfig
{
	/// <summary>
	/// Gets or sets whether to include preferences.
	/// </summary>
	bool IncludePreferences { get; set; }

	/// <summary>
	/// Gets or sets whether to include case paths.
	/// </summary>
	bool IncludeCasePaths { get; set; }

	/// <summary>
	/// Gets or sets whether to include case highlighters.
	/// </summary>
	bool IncludeCaseHighlighters { get; set; }

	/// <summary>
	/// Gets or sets whether preferences can be included.
	/// </summary>
	bool CanIncludePreferences { get; set; }

	/// <summary>
	/// Gets or sets whether case paths can be included.
	/// </summary>
	bool CanIncludeCasePaths { get; set; }

	/// <summary>
	/// Gets or sets whether case highlighters can be included.
	/// </summary>
	bool CanIncludeCaseHighlighters { get; set; }

	/// <summary>
	/// Gets or sets the prompt to display.
	/// </summary>
	string Prompt { get; set; }
}
