/*
 * Draws a drop shadow for the owner's item in a separate DropShadowVisual, inserted first among
 * the owner's ContentRoot children so it sits under the other content. ScaledEffect is a copy of
 * the item's effect whose depth and blur radius are converted to pixel space. Each update hides
 * the shadow while the item is hidden and offsets it downward by the scaled depth. It rebuilds the
 * filled outline geometry and the platform blur effect only when they have changed. The shadow's
 * DrawingVisual becomes the Target the base classes work on.
 */
using System;
using System.Drawing;
using System.Reflection.Metadata;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using BlurEffect = System.Windows.Media.Effects.BlurEffect;
using DropShadowEffect = OblaRo.Drawing.Effects.DropShadowEffect;
using Size = OblaRo.Spatial.Size;
using Task = System.Threading.Tasks.Task;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Controls.Drawing;

public class DropShadowEffectRenderer : EffectRenderer<DropShadowEffect>
{
    public DropShadowEffectRenderer(DropShadowEffect effect, CanvasDrawingVisual owner)
        : base(effect, owner)
    {
        IsMaskRequired = false;
    }

    protected override void OnAttaching()
    {
        ScaledEffect = (DropShadowEffect)Effect.Clone(true);
        // Sets an initial pixel-space radius before the first update. With a blur of 10 and a
        // capture scale of (2, 1), the radius becomes 5.
        ScaledEffect.BlurRadius = Effect.BlurRadius / Owner.CaptureScale.LargestDimension;
        base.OnAttaching();
    }

    protected override void OnAttached()
    {
        var drawing = new DropShadowVisual(Owner, Effect);
        var target = drawing.DrawingVisual;

        // Index 0 puts the shadow first in the children's drawing order, beneath the item's own
        // content.
        Owner.ContentRoot.Children.Insert(0, drawing);
        // Replaces the owner's Background, which the base constructor assigned as Target.
        Target = target;
        DropShadowVisual = drawing;

        base.OnAttached();
    }

    protected override void OnDetached()
    {
        var visualizer = DropShadowVisual;
        var target = Target;

        Guard.IsNotNull(target);

        // Target is cleared before base.OnDetached runs, so the base check finds no target. The
        // effect is therefore cleared directly on the captured target below.
        Target = null;
        DropShadowVisual = null;
        ShadowShape = null;
        PlatformEffect = null;

        Owner.ContentRoot.Children.Remove(visualizer);

        target.Effect = null;

        base.OnDetached();
    }

    protected override bool OnUpdating()
    {
        var visualizer = DropShadowVisual;
        var isVisible = Owner.IsItemVisible;
        var target = Target;

        visualizer.DrawingVisual.IsVisible = isVisible;

        if (!isVisible)
        {
            visualizer.InvalidateRender(true, true);
            // Returning false keeps OnUpdated from running while the item is hidden.
            return false;
        }

        base.OnUpdating();

        var drawing = Owner.Item;

        Guard.IsNotNull(target);

        var bounds = drawing.Shape.Bounds;
        var itemToPixelTransform = drawing.Transforms.ToCanvas.Inverse;

        // Maps depth and blur from item units to pixels with the inverse of the item-to-canvas
        // transform.
        ScaledEffect.Depth = itemToPixelTransform.Transform(Effect.Depth);
        ScaledEffect.BlurRadius = itemToPixelTransform.Transform(Effect.BlurRadius);

        var effectOffset = new Vector(0, ScaledEffect.Depth);
        // The shadow is offset only vertically. Bounds at (20, 30) with a scaled depth of 5 give a
        // top-left of (20, 35).
        var effectTopLeft = bounds.TopLeft.ToVector() + effectOffset;

        var effectTransform = new ScaleTranslateMatrix(new Vector(1), effectTopLeft);
        var platformTransform = MediaProvider.GetPlatformTransform(effectTransform, Owner.CanvasContext);
        visualizer.DrawingVisual.Transform = platformTransform;

        var oldShape = ShadowShape;
        var newShape = Owner.Item.FlattenOrOutline(8);
        // The size tolerance is the stroke thickness, with a minimum of 1. With a stroke of 3, a
        // shape growing from 100x50 to 102x50 counts as unchanged.
        var shapeTolerance = Tolerance.Offset(System.Math.Max(drawing.GetStrokeThickness(), 1));

        if (newShape.Size.IsEquivalent(oldShape?.Size ?? default, shapeTolerance))
        {
            // If the size doesn't change, we don't need to update the shape other than to check if we need to
            // invalidate the render for redrawing in the case the item itself has changed
            if (visualizer.CacheContext?.IsCacheValid == true)
            {
                // The same size and a valid render cache mean there is nothing to redraw, so
                // OnUpdated is skipped.
                return false;
            }

            visualizer.InvalidateRender(true, true);
            return true;
        }

        // Necessary to shift path to (0,0) to display with accurate geometry once applied to the new drawing visual
        newShape.Translate(-bounds.Left, -bounds.Top);
        ShadowShape = newShape;

        var shapePath = new GeometryDrawing
        {
            Geometry = MediaProvider.GetPlatformShape(newShape, drawing, Owner.CanvasContext),
            Brush = new System.Windows.Media.SolidColorBrush(Effect.Color.ToWpfColor())
        };

        shapePath.Freeze();

        target.SourceDrawing = shapePath;

        // The platform effect is rebuilt only when the scaled radius differs from the current
        // BlurEffect's radius, which reads as 0 when there is none. A zero radius with no existing
        // effect therefore adds none.
        if (!ScaledEffect.BlurRadius.IsEquivalent((float)((PlatformEffect as BlurEffect)?.Radius ?? 0)))
        {
            var platformEffect = MediaProvider.GetPlatformEffect(ScaledEffect, Owner.CanvasContext);
            PlatformEffect = platformEffect;
            target.Effect = platformEffect;
        }

        if (visualizer is not null)
        {
            // Fire-and-forget: after one second the shadow is invalidated again. The call is
            // marshalled onto the shadow's own dispatcher because Task.Run continues on a pool
            // thread.
            _ = Task.Run(AsyncVisualizer);
        }

        return true;

        async Task AsyncVisualizer()
        {
            await Task.Delay(1000);

            await visualizer.Dispatcher.InvokeAsync(() => visualizer.InvalidateRender(true, true));
        }

    }

    private DropShadowEffect ScaledEffect { get; set; }
    private Shape? ShadowShape { get; set; }
    public DropShadowVisual? DropShadowVisual { get; set; }

    /// <summary>
    /// Narrows the base Target by an explicit cast, which throws if Target holds a ContainerVisual
    /// of another type.
    /// </summary>
    protected new OwnedDrawingVisual? Target
    {
        get => (OwnedDrawingVisual?)base.Target;
        set => base.Target = value;
    }
}
