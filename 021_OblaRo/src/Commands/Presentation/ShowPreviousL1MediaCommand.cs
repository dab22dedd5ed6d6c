using System;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// A command that shows the media with the previous ID of the same media type.
/// </summary>
/// <seealso cref="PresentationViewModelCommandBase" />
/// <seealso cref="IShowPreviousL1MediaCommand" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousL1MediaCommand))]
public class ShowPreviousL1MediaCommand : PresentationViewModelCommandBase, IShowPreviousL1MediaCommand
{
    // ---------------------------------------------------------------------------------
    #region Constructors
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Initializes a new instance of the <see cref="ShowPreviousL1MediaCommand"/> class.
    /// </summary>
    /// <param name="commandContext">The <see cref="ICommandContext"/> to be injected.</param>
    public ShowPreviousL1MediaCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Show Previous ID";
        IsLongRunning = true;
    }


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Methods
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Executes the command against the specified view model.
    /// </summary>
    /// <param name="viewModel">The presentation view model.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        var mrSet = Globals.HasFeature_Obsidian
            ? await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository)
            : GetActiveMediaRecord(viewModel);
        // Navigation works from the L1 of whichever record is active.
        var l1Media = mrSet.MediaRecord?.FindL1Media();

        if (l1Media is null)
        {
            return CommandResult.Cancelled;
        }

        status.Message = "Finding previous ID...";
        // All L1 records of the same media type are queried, ordered by L1 barcode.
        var range = new RecordRange(null)
        {
            Filter = new MediaTypeInFilter(l1Media.MediaType),
            Order = RecordOrder.ByL1Barcode(false),
            IsLongRunning = true,
        };
        // The query reports progress over the first 90% of the status range.
        var queryStatus = status.ToRange(0.9f);
        var records = await caseContext.Repository.Read(r => r.Select<IL1Media>(range, queryStatus));
        if (records.Count == 0) { return CommandResult.Cancelled; }

        // Steps back with wrap-around. With 4 records, index 2 goes to 1 and index 0 goes to -1,
        // then to the last record (3). A current L1 that is not found gives -1, which is clamped
        // to 0 and then wraps to the last record.
        var index = records.IndexOfEquivalent(l1Media).Constrain(0, records.Count - 1) - 1;
        if (index < 0) { index = records.Count - 1; }

        var previousL1 = records[index];
        var change = await ShowMedia(previousL1, viewModel);
        viewModel?.AddUndoAction(change, new UserAction($"Show Previous ID '{previousL1.Barcode}'"));
        return CommandResult.Completed;
    }


    // ---------------------------------------------------------------------------------
    #endregion
}
