/*
 * Toggles an editing mode for the pane layout of the composition shown in a view model's
 * presentation host. When editing is already active, running the command ends it. Otherwise the
 * command asks the composer to anchor the pane layouts first, attaching any changed composition
 * and recording it for undo. It then switches to the Select tool and posts a message that starts
 * editing on the active pane.
 */
namespace OblaRo.Commands.Presentation;

using System.Threading.Tasks;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEditActivePaneLayoutCommand))]
public class EditActivePaneLayoutCommand : PresentationViewModelCommandBase,
    IEditActivePaneLayoutCommand
{
    public EditActivePaneLayoutCommand(
        ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Edit Active Pane Layout";
    }

    /// <summary>
    /// The command is available only when the feature flag is on, the base class checks pass and
    /// the host's current composition has at least one pane.
    /// </summary>
    protected override bool CanExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        if (!Globals.HasFeature_Obsidian)
        {
            return false;
        }

        if (!base.CanExecuteOverride(viewModel, caseContext))
        {
            return false;
        }

        return PresentationSceneReader.GetPaneCount(viewModel.ContentHost.State.Composition) > 0;
    }

    protected override Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        // The availability checks are repeated here, and a failure returns Cancelled.
        if (!Globals.HasFeature_Obsidian || viewModel == null)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        IPresentationHost host = viewModel.ContentHost;
        CompositionState state = host.State;
        Composition composition = state.Composition;
        if (PresentationSceneReader.GetPaneCount(composition) == 0)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        // A non-null edit state means editing is already on, so this run turns it off; -1 goes
        // with false as the pane index.
        if (state.Interaction.PaneLayoutEdit != null)
        {
            viewModel.IsPaneLayoutEditOrigin = false;
            host.Post(new SetPaneLayoutEditMessage(false, -1));
            return Task.FromResult(CommandResult.Completed);
        }

        // When the anchoring command cannot be applied, editing does not start and the result is
        // Cancelled.
        if (!viewModel.ViewModelContext.Composer.TryApply(
            composition,
            new EnsureAnchoredPaneLayoutsCommand(),
            out Composition updated))
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        // Only a new composition instance is attached and recorded as an undo step from the old
        // composition to the new one; getting the same instance back skips both.
        if (!ReferenceEquals(updated, composition))
        {
            host.Attach(updated, AttachMode.PreserveClocks);
            viewModel.AddUndoAction(composition, updated, host, this);
        }

        // Editing starts with the Select tool, on the pane index the reader reports as active.
        viewModel.IsPaneLayoutEditOrigin = true;
        viewModel.SetPresentationTool(PresentationTool.Select);
        host.Post(new SetPaneLayoutEditMessage(
            true,
            PresentationSceneReader.GetActivePaneIndex(state)));

        return Task.FromResult(CommandResult.Completed);
    }
}
