/*
 * Advances every pane of a split-screen presentation at once. A pane can move when its media is an
 * L1 with children or has an L2 with a next sibling; an unsplit layout never qualifies. Execution
 * opens one repository reader and builds a new per-pane list: the first child, the next sibling,
 * or the pane's current record when nothing follows. The list is then shown in the same split mode
 * with a single undo action. Under Obsidian, both checks delegate to L2MediaNavigation.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IShowNextL2MediaInAllPanesCommand)])]
public class ShowNextL2MediaInAllPanesCommand : PresentationViewModelCommandBase, IShowNextL2MediaInAllPanesCommand
{
    public ShowNextL2MediaInAllPanesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next in All Panes";
        DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return L2MediaNavigation.CanExecuteAllPanesObsidian(viewModel, next: true);
        }

        if (viewModel == null) return false;
        // The availability check returns on the first pane that can move, so a single movable pane
        // enables the command for all of them.
        if (viewModel.Content.MediaContainer.SplitScreenMode == SplitScreenMode.NotSplit) return false;
        foreach (var pane in viewModel.Content.MediaContainer.ActivePanes)
        {
            switch (pane.ActiveMedia?.RecordSet.MediaRecord)
            {
                case IL1Media { ChildCount: > 0 }:
                    return true;
                case not null when pane.ActiveMedia?.RecordSet.MediaRecord.FindL2Media() is { } l2 && l2.HasNextSiblingProbably():
                    return true;
            }
        }
        return false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // A null view model throws here instead of returning Cancelled.
        Guard.IsNotNull(viewModel);

        // ---- Obsidian branch ----
        if (Globals.HasFeature_Obsidian)
        {
            return await L2MediaNavigation.ExecuteAllPanesObsidian(viewModel, caseContext, true, this);
        }

        var splitScreenMode = viewModel.Content.MediaContainer.SplitScreenMode;

        if (splitScreenMode == SplitScreenMode.NotSplit)
        {
            return CommandResult.Cancelled;
        }

        var panes = viewModel.Content.MediaContainer.ActivePanes;
        var newMedia = new List<IMediaRecord>();
        var hasMatch = false;

        // Collect new media for all panes in a single pass
        using (var reader = await caseContext.Repository.OpenRead())
        {
            // Entries are appended in pane order, and ShowMediaSplitScreen places them in that
            // order.
            foreach (var pane in panes)
            {
                var record = pane.ActiveMedia?.RecordSet.MediaRecord;

                switch (record)
                {
                    case IL1Media l1 when l1.ChildCount > 0:
                        // Current L1 has children - navigate to its first child
                        var firstChild = await ((IParentRecord)l1).GetChildAt(0, reader);
                        // If the first child is not media, the pane keeps its L1.
                        newMedia.Add(firstChild as IMediaRecord ?? l1);
                        hasMatch = true;
                        break;

                    case not null when record.FindL2Media() is { } l2:
                        // Try to get next sibling L2 (page, segment, etc.)
                        var nextSibling = await l2.GetNextSibling(reader);
                        // With no next sibling, the pane keeps its current record. A pane already
                        // on its last page stays put while the others advance.
                        newMedia.Add(nextSibling as IMediaRecord ?? record);
                        hasMatch = true;
                        break;

                    // A pane whose record has no L2 adds its current record and does not count as
                    // a match.
                    case not null:
                        // Any other pane with a record keeps it, so positions stay aligned.
                        newMedia.Add(record);
                        break;
                }
            }
        }

        // hasMatch only shows that some pane reached the child or sibling branch, not that
        // anything changed. If both panes are on their last pages, the same records are shown
        // again.
        if (!hasMatch)
        {
            return CommandResult.Cancelled;
        }

        // The split mode read earlier is passed back, so the layout is kept while the panes' media
        // changes.
        var change = await viewModel.Content.ShowMediaSplitScreen(newMedia.AsReadOnlyArray(), splitScreenMode);
        viewModel.AddUndoAction(change, this);

        return CommandResult.Completed;
    }
}
