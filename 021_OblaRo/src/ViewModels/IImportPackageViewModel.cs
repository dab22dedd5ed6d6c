using MvvmCross.ViewModels;
using OblaRo.Devices;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Defines a view model that provides functionality for setting up
    /// an import of an OblaRo package.
    /// </summary>
    public interface IImportPackageViewModel :
        IDialogViewModel,
        IMvxViewModelResult<DialogResult>,
        IHasDisplay,
        IYesNoCancelCaptionConfig,
        IOkCancelCaptionConfig
    {
        /// <summary>
        /// Gets or sets a values indicating whether to include documents in the import.
        /// </summary>
        bool IncludeDocuments { get; set; }

        /// <summary>
        /// Gets or sets a values indicating whether to include treatments in the import.
        /// </summary>
        bool IncludeTreatments { get; set; }

        /// <summary>
        /// Gets or sets a values indicating whether to include notebooks in the import.
        /// </summary>
        bool IncludeNotebooks { get; set; }

        /// <summary>
        /// Gets or sets a values indicating whether to include designation
        /// lists in the import.
        /// </summary>
        bool IncludeDesignationLists { get; set; }

        /// <summary>
        /// Gets or sets a values indicating whether to include media scripts in the import.
        /// </summary>
        bool IncludeMediaScripts { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include documents.
        /// </summary>
        bool CanIncludeDocuments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include treatments.
        /// </summary>
        bool CanIncludeTreatments { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include notebooks.
        /// </summary>
        bool CanIncludeNotebooks { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include designation lists.
        /// </summary>
        bool CanIncludeDesignationLists { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can include media scripts.
        /// </summary>
        bool CanIncludeMediaScripts { get; set; }

        /// <summary>
        /// Gets or sets the prompt message shown to the user.
        /// </summary>
        string Prompt { get; set; }
    }
}
