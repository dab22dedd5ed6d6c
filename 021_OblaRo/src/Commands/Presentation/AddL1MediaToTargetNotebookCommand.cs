/*
 * Waits for any pending annotation save, then collects the media records the presentation shows
 * and resolves each to its L1 media. It drops records with no L1 and collapses equivalent ones, so
 * each L1 is added once. What is left is passed through the navigation service to the target
 * notebook. A single instance serves every call, because the class is registered as a singleton.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Adds the L1 media (the whole document, deposition or audiovisual) of the records the active
/// presentation shows to the target notebook.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IAddL1MediaToTargetNotebookCommand))]
public class AddL1MediaToTargetNotebookCommand : PresentationViewModelCommandBase, IAddL1MediaToTargetNotebookCommand
{
    public AddL1MediaToTargetNotebookCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Add Full Document to Target Notebook";
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        await WaitForPendingAnnotationSave();

        // Globals.HasFeature_Obsidian picks between the async lookup that also uses the case
        // context and a synchronous read from the view model.
        var shown = Globals.HasFeature_Obsidian
            ? await GetShownRecordsObsidian<IMediaRecord>(viewModel, false, caseContext)
            : GetRecords<IMediaRecord>(viewModel, false, true);
        // For example, two shown pages whose FindL1Media returns equivalent records add that L1
        // only once.
        var l1s = shown.Select(r => r.FindL1Media()).WhereNotNull().DistinctByEquivalence();
        // Nothing is sent to the notebook when no shown record has an L1 media, and the command
        // reports Cancelled instead of Completed.
        if (l1s.Count == 0)
            return CommandResult.Cancelled;

        await CommandContext.NavigationService.Presentation.AddToTargetNotebook(l1s.ToReadOnly<IMediaRecord>());
        return CommandResult.Completed;
    }
}
