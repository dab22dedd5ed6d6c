/*
 * Shows or hides the scrolling text on the active presentation canvas. With the Obsidian feature
 * flag set, the check and the toggle go to DesignationSceneToggles. Otherwise an IScriptCanvas is
 * toggled directly, and a toggle that reports a change is recorded for undo.
 */
using OblaRo.Commands.Presentation;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing.Animation;
namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleScrollingTextCommand))]
public class ToggleScrollingTextCommand : PresentationViewModelCommandBase, IToggleScrollingTextCommand
{
    public ToggleScrollingTextCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Hide/Show Scrolling Text";

        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return DesignationSceneToggles.CanToggleText(viewModel);
        }

        return viewModel?.ActiveCanvas is IScriptCanvas;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            return Task.FromResult(DesignationSceneToggles.ToggleText(viewModel));
        }

        if (viewModel?.ActiveCanvas is not IScriptCanvas canvas)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        Change<bool> change = canvas.ToggleText();
        // When nothing changed, the command cancels and no undo entry is recorded.
        if (!change.Changed)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        // Undo and redo set visibility explicitly from the captured previous and new values
        // instead of toggling again, so each one applies a fixed value.
        viewModel.UndoService.AddAction(() =>
        {
            canvas.SetTextVisibility(change.PreviousValue);
        },
        () =>
        {
            canvas.SetTextVisibility(change.Value);
        },
        new UserAction(change.Value ? "Show Scrolling Text" : "Hide Scrolling Text"));

        return Task.FromResult(CommandResult.Completed);
    }
}
