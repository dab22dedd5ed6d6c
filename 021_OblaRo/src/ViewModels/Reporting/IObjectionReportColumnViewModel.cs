using System.Threading.Tasks;

using OblaRo.Reporting;
using OblaRo.Models;

namespace OblaRo.ViewModels.Reporting
{
    /// <summary>
    /// Interface for each objection report column view model.
    /// </summary>
    public interface IObjectionReportColumnViewModel : IItemViewModel<ObjectionReportColumn>
    {
        #region Methods

        /// <summary>
        /// Validates the report column.
        /// </summary>
        Task<bool> Validate();

        Task Initialize();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the highlighters.
        /// </summary>
        Options<Highlighter> Highlighters { get; }

        /// <summary>
        /// Gets or sets the designations column (if it's part of the report).
        /// </summary>
        DesignationsColumn ObjectedTo { get; set; }

        /// <summary>
        /// Gets or sets the objections column (if it's part of the report).
        /// </summary>
        ObjectionsColumn RespondedTo { get; set; }

        #endregion
    }
}
