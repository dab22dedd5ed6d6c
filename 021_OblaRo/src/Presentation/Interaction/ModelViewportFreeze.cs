using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Commands;

namespace OblaRo.Presentation.Interaction;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Freezes the viewport of an interactive 3D model: a model whose geometry is a
/// <see cref="Geometry.LayoutBounds"/> gets a concrete <see cref="Geometry.Rectangle"/>
/// from its laid-out size, and its layout is locked to Fit.
/// </summary>
public static class ModelViewportFreeze
{
    public static Composition Apply(IComposer composer, Composition composition, FrameResult frame, Id<Visual> mediaId)
    {
        // Only models still sized by layout are frozen. Once the geometry is a rectangle, later
        // calls return the composition unchanged.
        var media = composition.Root.FindVisual(mediaId);
        if (media is null || !media.IsModel() || media.Geometry is not Geometry.LayoutBounds)
        {
            return composition;
        }

        var layout = frame.GetLayout(mediaId, out var exists);
        // Without a laid-out, non-empty size there is no rectangle to fix.
        if (!exists || layout.LocalBounds.Width <= 0f || layout.LocalBounds.Height <= 0f)
        {
            return composition;
        }

        // Geometry first, then lock placement to Fit.
        if (composer.TryApply(composition, new SetVisualGeometryCommand(mediaId, new Geometry.Rectangle(layout.LocalBounds), null), out var withGeometry))
        {
            composition = withGeometry;
        }

        // A rejected command leaves the composition as it was, and the layout step still runs.
        if (composer.TryApply(composition, new SetVisualLayoutCommand(mediaId, new Layout.Fit()), out var withLayout))
        {
            composition = withLayout;
        }

        return composition;
    }
}
