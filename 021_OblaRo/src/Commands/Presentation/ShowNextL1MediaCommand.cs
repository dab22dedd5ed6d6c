/*
 * Steps to the next L1 media item of the same media type as the active one, in L1 barcode order,
 * and wraps to the first item after the last. The active record is read through the Obsidian path
 * or the plain view-model path. The repository is then queried for every L1 of that type, and the
 * chosen item is shown and added as an undo action.
 */
using OblaRo.Collections;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IShowNextL1MediaCommand)])]
public class ShowNextL1MediaCommand : PresentationViewModelCommandBase, IShowNextL1MediaCommand
{
    public ShowNextL1MediaCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next ID";
        IsLongRunning = true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        var recordset = Globals.HasFeature_Obsidian
            ? await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository)
            : GetActiveMediaRecord(viewModel);
        var l1Media = recordset.MediaRecord?.FindL1Media();
        if (l1Media == null)
        {
            return CommandResult.Cancelled;
        }

        status.Message = "Finding next ID...";
        var range = new RecordRange
        {
            Filter = new MediaTypeInFilter(l1Media.MediaType),
            Order = RecordOrder.ByL1Barcode(),
            IsLongRunning = true
        };
        // The query runs under a sub-range of the caller's status, so its progress reports only
        // part of the overall range.
        var queryStatus = status.ToRange(0.9f);
        var l1List = await caseContext.Repository.Read(r => r.Select<IL1Media>(range, queryStatus));
        if (l1List.Count == 0)
        {
            return CommandResult.Cancelled;
        }

        // The current item's position is clamped into the list and advanced by one. For example,
        // with 3 items and the current at position 2, this gives 3, which wraps to 0 below.
        var index = (l1Media != null ? l1List.IndexOfEquivalent(l1Media) : 0).Constrain(0, l1List.Count - 1) + 1;
        // Past the end means the current item was the last by barcode, so navigation wraps to the
        // first.
        if (index >= l1List.Count)
        {
            index = 0;
        }

        var nextL1 = l1List[index];
        var change = await ShowMedia(nextL1, viewModel);
        viewModel?.AddUndoAction(change, new UserAction($"Show Next ID '{nextL1.Barcode}'"));
        return CommandResult.Completed;
    }
}
