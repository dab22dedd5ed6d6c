using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;

namespace OblaRo.Commands.Annotations;

/// <summary>
/// Obsidian erase helpers. Each erase builds a new composition from the current one and records the
/// before and after compositions as one undo step.
/// </summary>
public abstract class EraseCommandBase : AnnotationCommandBase
{
    protected EraseCommandBase(ICommandContext commandContext)
        : base(commandContext)
    {
    }

    /// <summary>
    /// Parts of a callout count as erasable. EraseObsidian resolves them to their owner.
    /// </summary>
    private static bool IsErasable(Visual visual) => IsAnnotationOrPart(visual);

    /// <summary>
    /// Finds every annotation/callout visual within the active pane's media
    /// subtree. Returns an empty list if no pane media is found.
    /// </summary>
    protected static IReadOnlyList<Visual> GetActivePaneErasables(IPresentationViewModel viewModel)
    {
        var state = viewModel.ContentHost.State;
        var paneMedia = PresentationSceneReader.FindPaneMedia(state.Composition, PresentationSceneReader.GetActivePaneIndex(state));
        return paneMedia is null
            ? new List<Visual>()
            : paneMedia.FindVisuals(IsErasable).ToList();
    }

    /// <summary>
    /// Erases all annotations and callouts from the active pane.
    /// </summary>
    protected Task<CommandResult> EraseAllObsidian(IPresentationViewModel viewModel)
    {
        return EraseObsidian(viewModel, GetActivePaneErasables(viewModel));
    }

    /// <summary>
    /// Erases the most recently added annotation/callout (highest owner or visual ID).
    /// </summary>
    protected Task<CommandResult> EraseNewestObsidian(IPresentationViewModel viewModel)
    {
        // A callout part ranks by its owner's id, so a callout and its parts compete as one item.
        // For example, a part with owner id 7 and its own id 12 ranks at 7.
        var newestTarget = GetActivePaneErasables(viewModel)
            .OrderByDescending(v => v.Key.TryGetOwnerId(out var ownerId) ? ownerId.Value : v.Id.Value)
            .FirstOrDefault();

        if (newestTarget is null)
            return Task.FromResult(CommandResult.Cancelled);

        // Reuse the same removal/undo path as a single Erase of that visual.
        return EraseObsidian(viewModel, new[] { newestTarget });
    }

    /// <summary>
    /// Erases all selected annotations/callouts.
    /// </summary>
    protected Task<CommandResult> EraseSelectedObsidian(IPresentationViewModel viewModel)
    {
        return EraseObsidian(viewModel, viewModel.ContentHost.State.Interaction.Selected.Where(IsErasable));
    }

    /// <summary>
    /// Returns true if any selected visuals are erasable annotations or callouts.
    /// </summary>
    protected static bool HasErasableSelection(IPresentationViewModel? viewModel)
    {
        if (viewModel is null)
            return false;

        // A null ContentHost counts as no erasable selection.
        return viewModel.ContentHost?.State.Interaction.Selected.Any(IsErasable) ?? false;
    }

    /// <summary>
    /// Erases the contextual annotation/callout.
    /// </summary>
    protected Task<CommandResult> EraseContextualObsidian(IPresentationViewModel viewModel)
    {
        var contextualVisual = GetContextualVisual(viewModel);
        // Only an annotation or a callout part is erased. Any other contextual visual cancels.
        if (contextualVisual == null || !IsErasable(contextualVisual))
            return Task.FromResult(CommandResult.Cancelled);

        return EraseObsidian(viewModel, new[] { contextualVisual });
    }

    /// <summary>
    /// Shared removal path for annotation/callout visuals. Visuals that carry an owner id
    /// are removed through their owning callout; other annotation visuals are removed directly.
    /// </summary>
    protected Task<CommandResult> EraseObsidian(IPresentationViewModel viewModel, IEnumerable<Visual> targets)
    {
        var host = viewModel.ContentHost;
        var originalComposition = host.State.Composition;
        var composer = viewModel.ViewModelContext.Composer;

        // Dedup by owner id; annotation visuals without an owner are removed individually.
        var calloutOwnerIds = new HashSet<Id<Visual>>();
        var directRemovals = new List<Id<Visual>>();
        foreach (var target in targets)
        {
            // A visual with an owner id is never removed directly. The HashSet means that five
            // parts of one callout yield a single RemoveCalloutCommand.
            if (target.Key.TryGetOwnerId(out Id<Visual> ownerId))
                calloutOwnerIds.Add(ownerId);
            else if (target.IsAnnotation())
                directRemovals.Add(target.Id);
        }

        // Remove each owning callout, then the standalone visuals.
        var composition = originalComposition;
        int removedCount = 0;
        // Each command applies to the composition produced by the previous one. A command that
        // fails to apply is skipped, and the rest still run.
        foreach (var ownerId in calloutOwnerIds)
        {
            if (composer.TryApply(composition, new RemoveCalloutCommand(ownerId), out var next))
            {
                composition = next;
                removedCount++;
            }
        }

        foreach (var visualId in directRemovals)
        {
            if (composer.TryApply(composition, new RemoveVisualCommand(visualId), out var next))
            {
                composition = next;
                removedCount++;
            }
        }

        // An empty target list, or one where every removal failed, attaches nothing and adds no
        // undo entry.
        if (removedCount == 0)
            return Task.FromResult(CommandResult.Cancelled);

        // Commit the new composition and record it as one undo step.
        host.Attach(composition, AttachMode.PreserveClocks);
        // The undo step holds the composition from before all removals and the one after them.
        viewModel.AddUndoAction(originalComposition, composition, host, this);

        return Task.FromResult(CommandResult.Completed);
    }
}
