using MvvmCross.ViewModels;
using OblaRo.Devices;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Defines a view model that provides functionality for choosing which
    /// settings are included in an import or export.
    /// </summary>
    public interface IImportExportSettingsViewModel :
        IDialogViewModel,
        IMvxViewModelResult<DialogResult>,
        IHasDisplay,
        IYesNoCancelCaptionConfig,
        IOkCancelCaptionConfig
    {
        /// <summary>
        /// Gets or sets when true indicates that the export process should
        /// include the settings and preferences from the database.
        /// </summary>
        bool IncludePreferences { get; set; }

        /// <summary>
        /// Gets or sets when true indicates that the export process should
        /// include the sync paths from the database file.
        /// </summary>
        bool IncludeCasePaths { get; set; }

        /// <summary>
        /// Gets or sets when true indicates that the export process should
        /// include the transcript highlighters from the database file.
        /// </summary>
        bool IncludeCaseHighlighters { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include preferences.
        /// </summary>
        bool CanIncludePreferences { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include case paths.
        /// </summary>
        bool CanIncludeCasePaths { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include case highlighters.
        /// </summary>
        bool CanIncludeCaseHighlighters { get; set; }

        /// <summary>
        /// Gets or sets the prompt message shown to the user.
        /// </summary>
        string Prompt { get; set; }
    }
}
