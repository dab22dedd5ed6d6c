using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Models;
using System.Threading.Tasks;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Defines a view model used by a user interface that allows the
    /// user to set up and perform an export.
    /// </summary>
    public partial interface IMediaFileExportViewModel :
        IDialogViewModel,
        IMvxViewModelResult<DialogResult>,
        OblaRo.Devices.IHasDisplay,
        IYesNoCancelCaptionConfig,
        IOkCancelCaptionConfig
    {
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

        /// <summary>
        /// Gets the list of media records from which to export images
        /// </summary>
        Task<IReadOnlyArray<IMediaRecord>> GetRecordsToExport();
    }
}
