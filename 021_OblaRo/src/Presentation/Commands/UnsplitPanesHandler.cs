using System.Diagnostics.CodeAnalysis;

using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Composition;

namespace OblaRo.Presentation.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<UnsplitPanesCommand>))]
public sealed class UnsplitPanesHandler : ICompositionCommandHandler<UnsplitPanesCommand>
{
    public bool TryApply(
        OblaRo.Graphics.Composition.Composition         composition,
        UnsplitPanesCommand command,
        [NotNullWhen(true)]
        out OblaRo.Graphics.Composition.Composition? result)
    {
        result = null;

        var builder = OblaRo.Graphics.VisualBuilder.FromVisual(composition.Root);

        if (!builder.TryGetPaneContainer(out var paneContainer))
        {
            return false;
        }

        // When transitioning from multiple panes to a single pane, strip the callout
        // overlays of all panes but the kept one, move the kept pane to the front and
        // remove the others.
        int keep = command.KeepPaneIndex;

        // This also covers an empty container, where any index falls back to 0.
        if (keep < 0 || keep >= paneContainer.Children.Count)
        {
            keep = 0;
        }

        // Overlays are removed while indices still refer to the original order, before the kept
        // pane moves.
        builder.RemoveCalloutOverlays(
            paneContainer.Children.Where((_, i) => i != keep));
        paneContainer.MovePaneToFront(keep);
        paneContainer.EnsureSinglePane();

        // Keep only the navigation hints of the kept pane.
        NavigationHintList keptList = composition.NavigationHints.GetList(keep) ?? NavigationHintList.Empty;

        result = composition with
        {
            Root                = builder.Build(),
            NavigationHints     = NavigationHints.Empty.SetList(0, keptList),
            MediaClockDriver    = PresentationComposer.ComputeMediaClockDriver(builder),
            IsPaneContentLocked = false
        };

        return true;
    }
}
