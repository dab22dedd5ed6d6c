using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Selects whether a script import creates new records or updates existing ones; the interface
    /// below does not refer to this enum, so any link to its flags rests with the implementation.
    /// </summary>
    public enum ImportScriptMode
    {
        CreateNew,
        UpdateExisting
    }

    /// <summary>
    /// Defines a view model used by a user interface that allows the
    /// user to import scripts using a designation list database file.
    /// </summary>
    public interface IImportScriptsViewModel :
        IDialogViewModel,
        IMvxViewModelResult<DialogResult>,
        IHasDisplay,
        IYesNoCancelCaptionConfig,
        IOkCancelCaptionConfig
    {
        /// <summary>
        /// Gets or sets the identifier for the format of the receipt to import.
        /// </summary>
        ImportFormat Format { get; set; }

        /// <summary>
        /// Gets or sets the paths to the files that are to be imported.
        /// </summary>
        IReadOnlyArray<string> Paths { get; set; }

        /// <summary>
        /// Gets or sets the parent record to which to import records.
        /// </summary>
        /// <remarks>
        /// This will also be checked to determine if this is a traditional PC style
        /// path. If not the import won't be allowed.
        /// </remarks>
        IParentRecord ImportParent { get; set; }

        /// <summary>
        /// These list identifiers and the name are plain strings with no format or null rule set
        /// here.
        /// </summary>
        string OriginalListID { get; set; }
        string NewListID { get; set; }
        string NewListName { get; set; }
        bool ApplyToAllExistingIDs { get; set; }
        /// <summary>
        /// These flags are independent settings; the interface does not prevent both, or neither,
        /// from being true.
        /// </summary>
        bool CreateNewList { get; set; }
        bool UpdateExistingRecords { get; set; }
        bool BackupBeforeUpdating { get; set; }
    }
}
