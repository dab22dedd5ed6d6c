using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;

namespace OblaRo.Presentation.Commands;

/// <summary>
/// Registered as a singleton and keeps no state between calls, so one instance can serve every
/// composition.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<SplitPanesCommand>))]
public sealed class SplitPanesHandler : ICompositionCommandHandler<SplitPanesCommand>
{
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition         composition,
        SplitPanesCommand command,
        [NotNullWhen(true)]
        out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = OblaRo.Graphics.VisualBuilder.FromVisual(composition.Root);

        if (!builder.TryGetPaneContainer(out var paneContainer))
        {
            return false;
        }

        // Promote the requested first pane to slot 0.
        NavigationHints navHints = composition.NavigationHints;

        // A FirstPaneIndex of 0 or out of range leaves the pane order and hints untouched rather
        // than failing.
        if (command.FirstPaneIndex > 0 && command.FirstPaneIndex < paneContainer.Children.Count)
        {
            // Hints are reordered with the pane count from before EnsureSplitPanes changes it, so
            // they stay with their panes.
            navHints = MoveListToFront(navHints, command.FirstPaneIndex, paneContainer.Children.Count);
            paneContainer.MovePaneToFront(command.FirstPaneIndex);
        }

        // When reducing the pane count, remove callout overlays in the excess panes and
        // keep only the navigation hints of the remaining panes.
        NavigationHints newNavHints = navHints;

        // Hints are trimmed only when shrinking; when growing, the existing hints are kept and the
        // new panes start without any.
        if (paneContainer.Children.Count > command.PaneCount)
        {
            builder.RemoveCalloutOverlays(paneContainer.Children.Skip(command.PaneCount));
            newNavHints = NavigationHints.Empty;

            for (var i = 0; i < command.PaneCount; i++)
            {
                var list = navHints.GetList(i);

                if (list is not null)
                {
                    newNavHints = newNavHints.SetList(i, list);
                }
            }
        }

        // Create the specified number of panes in the specified orientation with the given gap.
        paneContainer.EnsureSplitPanes(command.PaneCount, command.Orientation, command.GapSize);

        // If a media source is specified, set it in the last pane.
        if (command.LastPaneMedia is not null)
        {
            // Returning false here discards the changes already made to the builder, because
            // result stays null.
            if (!paneContainer.TryGetPane(command.PaneCount - 1, out var lastPane))
            {
                return false;
            }

            lastPane.SetPaneContent(command.LastPaneMedia);

            // Assign unique media instance IDs to the last pane's media elements.
            PresentationComposer.AssignUniqueMediaInstances(builder, lastPane);
        }

        result = composition with
        {
            Root                 = builder.Build(),
            NavigationHints      = newNavHints,
            MediaClockDriver     = PresentationComposer.ComputeMediaClockDriver(builder),
            IsPaneContentLocked  = false
        };

        return true;
    }

    /// <summary>
    /// Rotates slots 0..paneIndex right by one, matching MovePaneToFront. For example, paneIndex 2
    /// with 4 panes gives sources 2, 0, 1, 3. Missing lists become empty, so every slot below
    /// paneCount is set.
    /// </summary>
    private static NavigationHints MoveListToFront(NavigationHints hints, int paneIndex, int paneCount)
    {
        NavigationHints result = NavigationHints.Empty;

        for (var i = 0; i < paneCount; i++)
        {
            var sourceSlot = i == 0
                ? paneIndex
                : (i <= paneIndex ? i - 1 : i);

            result = result.SetList(i, hints.GetList(sourceSlot) ?? NavigationHintList.Empty);
        }

        return result;
    }
}
