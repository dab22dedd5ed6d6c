/*
 * Toggles linked split-screen on the active presentation canvas. When the Obsidian feature flag is
 * set, both the availability check and the toggle go to DesignationSceneToggles, and no undo entry
 * is added here. Otherwise the active canvas must be an IScriptCanvas, and a toggle that reports a
 * change is recorded with the undo service.
 */
using OblaRo.Commands.Presentation;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing.Animation;
namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleLinkSplitScreenCommand))]
public class ToggleLinkSplitScreenCommand : PresentationViewModelCommandBase, IToggleLinkSplitScreenCommand
{
    public ToggleLinkSplitScreenCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Toggle Link Split-screen";

        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return DesignationSceneToggles.CanToggleLinkSplitScreen(viewModel);
        }

        return viewModel?.ActiveCanvas is IScriptCanvas;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return Task.FromResult(DesignationSceneToggles.ToggleLinkSplitScreen(viewModel));
        }

        // Repeats the type test from CanExecuteOverride, because the active canvas is read again
        // at execution time.
        if (viewModel?.ActiveCanvas is not IScriptCanvas canvas)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        Change<bool> change = canvas.ToggleLinkedSplitScreen();
        // A toggle that reports no change cancels without adding an undo entry, so the undo
        // history only gains real changes.
        if (!change.Changed)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        // Undo reapplies the state from before the toggle and redo the state after it, both
        // through ToggleLinkedSplitScreen on the captured canvas.
        viewModel.UndoService.AddAction(() =>
        {
            canvas.ToggleLinkedSplitScreen();
        },
        () =>
        {
            canvas.ToggleLinkedSplitScreen();
        },
        new UserAction(change.Value ? "Set link split-screen" : "Unset link split-screen"));

        return Task.FromResult(CommandResult.Completed);
    }
}
