/*
 * Swaps the contents and navigation hint lists of a two-pane composition. The old children are
 * re-added in reverse order, then each slot's layout is restored so that only the content moves.
 * The result copies the composition with the rebuilt root and the swapped hints.
 */
using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SwapSplitPanesCommand>))]
public sealed class SwapSplitPanesHandler : ICompositionCommandHandler<SwapSplitPanesCommand>
{
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition          composition,
        SwapSplitPanesCommand command,
        [NotNullWhen(true)]
        out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root);

        if (!builder.TryGetPaneContainer(out var paneContainer))
        {
            return false;
        }

        // Any other count, including zero or three, fails with result left null.
        if (paneContainer.Children.Count != 2)
        {
            return false;
        }

        var firstPaneChild = paneContainer.Children[0];
        var secondPaneChild = paneContainer.Children[1];

        // The names are crossed: the new first pane is the old second child.
        var firstPane = secondPaneChild;
        var secondPane = firstPaneChild;

        // Both panes must be uniform splits, and the first one's orientation and gap rebuild the
        // two-pane split after reordering.
        if (firstPaneChild.Layout is UniformSplit uniform &&
            secondPaneChild.Layout is UniformSplit)
        {
            paneContainer.ClearChildren();
            paneContainer.AddChild(firstPane);
            paneContainer.AddChild(secondPane);
            paneContainer.EnsureSplitPanes(2, uniform.Orientation, uniform.GapSize);
        }
        else
        {
            PaneLayoutHelper.EnsureAnchoredPanes(paneContainer);

            // These are captured before ClearChildren so each slot keeps its own layout, e.g. old
            // slot 0's layout goes to the pane that now sits in slot 0.
            var firstPaneLayout = firstPaneChild.Layout;
            var secondPaneLayout = secondPaneChild.Layout;

            paneContainer.ClearChildren();
            paneContainer.AddChild(firstPane);
            paneContainer.AddChild(secondPane);
            paneContainer.EnsurePanes(2);

            paneContainer.Children[0].Layout = firstPaneLayout;
            paneContainer.Children[1].Layout = secondPaneLayout;
        }

        // Swap the navigation hint lists for pane 0 and pane 1.
        NavigationHints navHints = composition.NavigationHints;
        // A missing list becomes empty, so both slots are always set.
        var swappedHints = navHints
            .SetList(0, navHints.GetList(1) ?? NavigationHintList.Empty)
            .SetList(1, navHints.GetList(0) ?? NavigationHintList.Empty);

        result = composition with
        {
            Root                = builder.Build(),
            NavigationHints     = swappedHints,
            IsPaneContentLocked = false
        };

        return true;
    }
}
