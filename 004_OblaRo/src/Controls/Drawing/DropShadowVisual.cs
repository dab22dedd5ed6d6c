/*
 * Hosts a single OwnedDrawingVisual that draws a shadow for a CanvasDrawingVisual. It re-renders
 * that visual on every invalidation and reports cache bounds widened by the blur radius.
 */
using System.Windows;
using System.Windows.Media;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Controls.Drawing;

public class DropShadowVisual : CanvasVisual
{
    public DropShadowVisual(CanvasDrawingVisual owner, DropShadowEffect dropShadowEffect) : base(owner.CanvasContext)
    {
        DropShadow = dropShadowEffect;
        DrawingVisual = new OwnedDrawingVisual(owner);
        ContentRoot.Children.Add(DrawingVisual);
    }

    public sealed override void InvalidateRender(bool invalidateChildren, bool validateNow)
    {
        // Re-read from settings on each invalidation, so a change to the render-cache setting
        // applies at the next redraw.
        IsCacheable = CanvasContext.Settings.IsRenderCacheEnabled;

        DrawingVisual.InvalidateRender();
        DrawingVisual.Render();

        base.InvalidateRender(invalidateChildren, validateNow);
    }

    private DropShadowEffect DropShadow { get; }

    public override Extent FullCacheBounds
    {
        get
        {
            var bounds = DrawingVisual.SourceDrawing?.Bounds.ToExtent() ?? default;
            // Widened by the unscaled effect radius so the blur's spill is cached as well. Empty
            // bounds stay empty.
            return bounds.IsEmpty ? bounds : bounds.Inflate(DropShadow.BlurRadius);
        }
    }

    public override Vector CaptureScale => base.CaptureScale;

    public override Visual? CaptureTarget => DrawingVisual;

    /// <summary>
    /// The cast holds because the constructor creates DrawingVisual with a CanvasDrawingVisual
    /// owner.
    /// </summary>
    public CanvasDrawingVisual Owner => (CanvasDrawingVisual)DrawingVisual.Owner!;

    public OwnedDrawingVisual DrawingVisual { get; }
}
