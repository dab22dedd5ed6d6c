/*
 * Advances the presentation to the next piece of content, trying routes in a fixed order. Under
 * Obsidian, both the check and execution delegate to L2MediaNavigation. Otherwise a following
 * scrolling-text scene wins first. Next comes scene-level navigation on a script canvas, handed to
 * ShowNextScene. Last is media navigation: into the first child of an L1 that has children, or to
 * the next sibling of the current L2. CanExecuteOverride follows the same order but relies on the
 * HasNextSiblingProbably estimates, while ExecuteOverride reads the repository, so being enabled
 * does not guarantee that something changes.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IShowNextL2MediaCommand)])]
public class ShowNextL2MediaCommand : PresentationViewModelCommandBase, IShowNextL2MediaCommand
{
    public ShowNextL2MediaCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next";
        DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
        TranscriptToolkit = transcriptToolkit;
    }
    private ITranscriptToolkit TranscriptToolkit { get; }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            // Only this branch also requires the base class check.
            return base.CanExecuteOverride(viewModel, caseContext) && L2MediaNavigation.CanExecuteObsidian(viewModel, next: true);
        }

        // Check for scrolling text scene navigation first
        if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextScene) && nextScene != null)
        {
            return true;
        }

        var recordset = GetActiveMediaRecord(viewModel);
        var l2Media = recordset.MediaRecord.FindL2Media();
        if (recordset.SceneRecord != null && viewModel?.Content?.ActiveCanvas is ScriptCanvas)
        {
            var pageL2 = recordset.MediaRecord.FindL2Media() as Page;
            var hasNextL2 = pageL2 != null && pageL2.HasNextSiblingProbably();
            // Media and timeline scenes always move by scene. A designation scene moves by scene
            // only when its page has no next sibling, so otherwise page navigation takes over.
            if (recordset.SceneRecord is MediaScene ||
                recordset.SceneRecord is TimelineScene ||
                (recordset.SceneRecord is DesignationScene && !hasNextL2))
            {
                return recordset.SceneRecord.HasNextSiblingProbably();
            }
        }

        // Can go forward inside the current L2 media: either by being an L1 with children,
        // or an L2 that has a next sibling.
        return l2Media switch
        {
            IL1Media l1 => l1.ChildCount > 0,
            IMediaRecord record => record.FindL2Media().HasNextSiblingProbably(),
            _ => false,
        };
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // ---- Obsidian branch ----
        if (Globals.HasFeature_Obsidian)
        {
            // A missing view model cancels here rather than being passed to the shared navigation
            // helper.
            if (viewModel == null) return CommandResult.Cancelled;
            return await L2MediaNavigation.ExecuteObsidian(viewModel, caseContext, next: true);
        }

        // ---- Scrolling text scene navigation (check first, before L2 media) ----
        // This takes precedence over L2 media navigation even when that would succeed
        if (TryGetScrollingTextScenes(viewModel, out _, out _, out _, out var nextScene) && nextScene != null)
        {
            // The next scene's whole auto-advance group is read in one repository call and
            // published together.
            var autoAdvanceGroup = await caseContext.Repository.Read(r => nextScene.GetAutoAdvanceGroup(r));
            await PublishScrollingText(autoAdvanceGroup);
            return CommandResult.Completed;
        }

        var recordset = GetActiveMediaRecord(viewModel);
        var record = recordset.MediaRecord.FindL2Media();
        if (recordset.SceneRecord != null && viewModel?.Content?.ActiveCanvas is IScriptCanvas)
        {
            var l2Media = recordset.MediaRecord.FindL2Media();
            var pageL2 = l2Media as Page;
            // The sibling lookup happens only when the L2 is a Page; any other L2 type counts as
            // having no next page, so designation scenes then move by scene.
            var hasNextL2 = pageL2 != null && await caseContext.Repository.Read(r => pageL2.HasNextSibling(r));
            if (recordset.SceneRecord is MediaScene ||
                recordset.SceneRecord is TimelineScene ||
                (recordset.SceneRecord is DesignationScene && !hasNextL2))
            {
                await CommandContext.CommandManager.Commands.Presentation.ShowNextScene.Execute(viewModel);
                return CommandResult.Completed;
            }
        }

        // If neither case matches, for example because there is no record or the next sibling is
        // not media, nothing is shown, yet the result is still Completed.
        switch (record)
        {
            case IL1Media { ChildCount: > 0 }:
                // Current IL1 has children - navigate to its first child.
                var firstChild = await caseContext.Repository.Read(r => ((IParentRecord)record).GetChildAt(0, r));
                var firstChildChange = await ShowMedia(firstChild as IMediaRecord, viewModel);
                // This undo entry uses the command itself, whereas the sibling branch builds a
                // labelled UserAction.
                viewModel.AddUndoAction(firstChildChange, this);
                break;
            case not null when record.FindL2Media() is { } l2 && (
                await caseContext.Repository.Read(r => l2.GetNextSibling(r)) is IMediaRecord nextMedia):
                // Sibling L2 (page, segment, worksheet, etc.) or the next L1 under a shared L0.
                var nextChange = await ShowMedia(nextMedia, viewModel);
                viewModel.AddUndoAction(nextChange, new UserAction($"Show Next {nextMedia.MediaType.GetLabel()} '{nextMedia.Barcode}'"));
                break;
        }

        return CommandResult.Completed;
    }
}
