using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.IO.Export;
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Defines a view model used by a user interface that allows the
    /// user to set up and perform an export.
    /// </summary>
    public interface IExportViewModel :
        IDialogViewModel,
        IMvxViewModelResult<DialogResult>,
        IHasDisplay,
        IYesNoCancelCaptionConfig,
        IOkCancelCaptionConfig
    {
        /// <summary>
        /// Gets or sets the identifier for the format of package to export.
        /// </summary>
        ExportFormat Format { get; set; }

        /// <summary>
        /// Gets or sets the parent records from which the export process should
        /// include records.
        /// </summary>
        IReadOnlyArray<ICaseRecord> Records { get; set; }

        /// <summary>
        /// Gets the path to the folder in which the exported files will be stored once
        /// the process is completed.
        /// </summary>
        string OutputFolderPath { get;   }
    }
}
