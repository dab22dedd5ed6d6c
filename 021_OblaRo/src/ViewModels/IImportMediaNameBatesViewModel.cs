using MvvmCross.ViewModels;
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.ViewModels
{
    /// <summary>
    /// Defines a view model used by a user interface that allows the
    /// user to import video file names and bates sheets files.
    /// </summary>
    public interface IImportMediaNameBatesViewModel :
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
    }
}
