using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Shared implementation behind the "Add New Pane" command classes. The per-direction command classes only differ in the
/// <see cref="PaneEdge"/> and <see cref="PaneAddScope"/> they pass here.
/// </summary>
internal static class AddPane
{
    /// <summary>
    /// Returns true when a pane can be added, that is when there is at least one existing pane to add to.
    /// </summary>
    internal static bool CanExecute(IPresentationViewModel viewModel)
    {
        // Both the feature flag and a non-empty composition are required, so the Add commands stay
        // disabled until at least one pane exists to attach to.
        return Globals.HasFeature_Obsidian && viewModel != null && PresentationSceneReader.GetPaneCount(viewModel.ContentHost.State.Composition) > 0;
    }

    /// <summary>
    /// Adds a pane at the given <paramref name="edge"/>, posts a <see cref="SetActivePaneMessage"/> to make the new pane active,
    /// and records a single undo step covering the whole change.
    /// </summary>
    /// <param name="viewModel">The presentation view-model.</param>
    /// <param name="edge">The edge of the source pane the new pane attaches to.</param>
    /// <param name="scope">Whether the new pane attaches to the active pane, all panes, or floats.</param>
    /// <param name="command">The command object the menu invokes (used to tag the undo stack entry).</param>
    /// <param name="enterEditMode">
    /// When true, also marks the view-model as the pane layout edit origin, selects the Select tool and
    /// enters pane layout edit mode for the new pane.
    /// </param>
    internal static Task<CommandResult> Execute(IPresentationViewModel viewModel, PaneEdge edge, PaneAddScope scope, ICommand command, bool enterEditMode = false)
    {
        // Execute rechecks the guards from CanExecute because a caller can invoke it without
        // asking first; a missing view-model or disabled feature cancels with no change.
        if (!Globals.HasFeature_Obsidian || viewModel == null)
        {
            return Task.FromResult(CommandResult.Cancelled);
        }

        var host = viewModel.ContentHost;
        var state = host.State;
        var current = state.Composition;
        // The count is read before the change because the new pane's index is taken from it. With
        // 3 panes (indices 0 to 2), the new pane lands at index 2 + 1 = 3.
        var paneCountBefore = PresentationSceneReader.GetPaneCount(current);
        if (paneCountBefore == 0) return Task.FromResult(CommandResult.Cancelled);

        // The active index is passed even for the all-panes and floating scopes. The 20f value is
        // handed to the command unchanged.
        var addCommand = new AddPaneCommand(edge, scope, PresentationSceneReader.GetActivePaneIndex(state), 20f);
        // A rejected composition cancels before anything is attached, so a failed add leaves the
        // host, the active pane and the undo stack untouched.
        if (!viewModel.ViewModelContext.Composer.TryApply(current, addCommand, out var updated)) return Task.FromResult(CommandResult.Cancelled);

        // The updated composition must be attached before the messages below are posted, because
        // they refer to a pane index that only exists in the updated composition.
        host.Attach(updated, AttachMode.PreserveClocks);

        // The new pane is appended, so its index is the previous pane count.
        host.Post(new SetActivePaneMessage(paneCountBefore));

        // Only the floating command sets this flag. The edit origin flag and tool switch happen
        // before the edit message is posted, so the mode starts with the Select tool already in
        // place.
        if (enterEditMode)
        {
            viewModel.IsPaneLayoutEditOrigin = true;

            // Switch to the Select tool so the just-added pane is immediately selectable.
            viewModel.SetPresentationTool(PresentationTool.Select);

            host.Post(new SetPaneLayoutEditMessage(Enabled: true, PaneIndex: paneCountBefore));
        }

        // The undo step is recorded last and only on success, holding both the before and after
        // compositions. One undo therefore restores the prior layout as a single step.
        viewModel.AddUndoAction(current, updated, host, command);
        return Task.FromResult(CommandResult.Completed);
    }
}
