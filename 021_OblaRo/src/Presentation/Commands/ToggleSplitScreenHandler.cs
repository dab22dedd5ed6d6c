using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<ToggleSplitScreenCommand>))]
public sealed class ToggleSplitScreenHandler : ICompositionCommandHandler<ToggleSplitScreenCommand>
{
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition         composition,
        ToggleSplitScreenCommand command,
        [NotNullWhen(true)]
        out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = VisualBuilder.FromVisual(composition.Root);

        if (!builder.TryGetPaneContainer(out var paneContainer))
        {
            return false;
        }

        // Ensure there is at least one pane
        if (paneContainer.Children.Count == 0)
        {
            // An empty container gets one pane first, so the split below always starts from some
            // content.
            paneContainer.EnsurePanes(1);
        }

        // Check if panes are already split
        if (paneContainer.Children.Count == 2 &&
            paneContainer.Children[0].Layout is UniformSplit uniform &&
            uniform.Count == 2 &&
            uniform.Orientation == command.Orientation)
        {
            // Toggle between one and two panes when the command to split and
            // currently already split
            builder.RemoveCalloutOverlays(paneContainer.Children.Skip(1));

            // The first pane survives, matching the hints kept for slot 0.
            paneContainer.EnsureSinglePane();

            result = composition with
            {
                Root = builder.Build(),
                NavigationHints = NavigationHints.Empty.SetList(
                    0,
                    composition.NavigationHints.GetList(0) ?? NavigationHintList.Empty),
                MediaClockDriver    = PresentationComposer.ComputeMediaClockDriver(builder),
                IsPaneContentLocked = false
            };

            return true;
        }

        // When reducing a layout with more than two panes, remove the callout overlays
        // of the panes beyond the first two.
        var fromMultiPane = paneContainer.Children.Count > 2;

        // With two or fewer panes, Skip(2) is empty and nothing is removed.
        builder.RemoveCalloutOverlays(paneContainer.Children.Skip(2));

        // Split into two equally sized panes
        paneContainer.EnsureSplitPanes(2, command.Orientation, command.GapSize);

        // Clear the geometry of all panes
        foreach (VisualBuilder pane in paneContainer.Children)
        {
            // This also applies to a pane that EnsureSplitPanes has just created.
            pane.Geometry = Geometry.Empty.Instance;
        }

        // When reduced from more than two panes, keep only the hints of the first two panes.
        Visual newRoot          = builder.Build();
        // When growing from one pane to two, the existing hints are kept unchanged.
        NavigationHints newHints = composition.NavigationHints;

        if (fromMultiPane)
        {
            newHints = NavigationHints.Empty;

            for (var i = 0; i < 2; i++)
            {
                NavigationHintList? list = composition.NavigationHints.GetList(i);

                if (list is not null)
                {
                    newHints = newHints.SetList(i, list);
                }
            }
        }

        result = composition with
        {
            Root                = newRoot,
            NavigationHints     = newHints,
            MediaClockDriver    = PresentationComposer.ComputeMediaClockDriver(builder),
            IsPaneContentLocked = false
        };

        return true;
    }
}
