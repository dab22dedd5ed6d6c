using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Reporting;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Reporting
{
    /// <summary>
    /// Interface for the repoort window view model.
    /// </summary>
    public interface IObjectionReportViewModel : IDialogViewModel, IYesNoCancelCaptionConfig, IOkCancelCaptionConfig
    {
        #region Properties

        /// <summary>
        /// Gets or sets the initial settings that will apply when loding the view.
        /// </summary>
        ObjectionReportSettings InitialSettings { get; set; }

       /// <summary>
       /// Gets the output settings upon OK.
       /// </summary>
        ObjectionReportSettings OutputSettings { get; }

        /// <summary>
        /// Gets or sets the records to display in the report.
        /// </summary>
        IReadOnlyArray<ICaseRecord> Records { get; set; }

        /// <summary>
        /// Gets the designation report columns.
        /// </summary>
        ObservableList<DesignationsColumn> DesignationColumns { get; }

        /// <summary>
        /// Gets the objection report columns.
        /// </summary>
        ObservableList<ObjectionsColumn> ObjectionColumns { get; }

        /// <summary>
        /// Gets the report columns.
        /// </summary>
        ObservableList<IObjectionReportColumnViewModel> Columns { get; }

        #endregion
    }
}
