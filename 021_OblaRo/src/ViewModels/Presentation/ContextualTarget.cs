using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Interaction;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// What a right-click menu and a keyboard command act on.
/// <para>
/// A right-click on an annotation's indicator handle targets that annotation (its id rides on the
/// handle context). Otherwise the menu targets the hovered annotation, falling back to the single
/// selected one when nothing is hovered.
/// </para>
/// </summary>
public static class ContextualTarget
{
    /// <summary>
    /// Menu order: a live handle target first, then hovered, then the single selected annotation;
    /// null when none resolves.
    /// </summary>
    public static Visual? ResolveForMenu(CompositionState state, IndicatorHandleContext? handle)
    {
        Visual root = state.Composition.Root;

        // The handle names a specific visual: trust it, even if nothing is selected or hovered yet.
        if (handle is not null)
        {
            Visual? named = Resolve(root, handle.VisualId);
            if (named is not null) return named;
        }
        // A stale handle id falls through here rather than returning null, so the menu still finds
        // a target.
        return Hovered(state) ?? SingleSelected(state);
    }

    /// <summary>
    /// Command order differs from the menu: a still-valid captured id, then the selection before
    /// the hover.
    /// </summary>
    public static Visual? ResolveForCommand(CompositionState state, Id<Visual>? captured)
    {
        Visual root = state.Composition.Root;

        // Captured at menu-open. When it is absent or no longer names an annotation, the selection
        // answers, then the hovered annotation.
        if (captured is Id<Visual> id)
        {
            Visual? target = Resolve(root, id);
            if (target is not null) return target;
        }
        return SingleSelected(state) ?? Hovered(state);
    }

    private static Visual? Hovered(CompositionState state)
    {
        Visual? hovered = state.Interaction.Hovered;
        // The hovered visual is looked up again by id in the current root, so one no longer in the
        // composition yields null.
        return hovered is null ? null : Resolve(state.Composition.Root, hovered.Id);
    }

    private static Visual? SingleSelected(CompositionState state)
    {
        ImmutableArray<Visual> selected = state.Interaction.Selected;
        // With zero or several selected there is no single target, so selection gives nothing.
        return selected.Length == 1 ? Resolve(state.Composition.Root, selected[0].Id) : null;
    }

    /// <summary>An annotation, or a part of one (its highlight on a text run).</summary>
    private static Visual? Resolve(Visual root, Id<Visual> id)
    {
        Visual? visual = root.FindVisual(id);
        return visual is not null && (visual.IsAnnotation() || visual.IsAnnotationPart()) ? visual : null;
    }
}
