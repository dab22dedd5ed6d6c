/*
 * Draws a solid rectangle of the effect's colour over the owner item's bounds, on the owner's
 * overlay layer. The overlay layer must be chosen as Target before the base attach runs. The
 * overlay visual is created and added to that layer after attaching, and removed after detaching.
 * Each update syncs the visual's visibility with the item. It then draws nothing if another
 * overlay renderer on the same layer already holds a drawing for an equivalent effect.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;

namespace OblaRo.Controls.Drawing;

public sealed class OverlayEffectRenderer : EffectRenderer<OverlayEffect>
{
    public OverlayEffectRenderer(OverlayEffect effect, CanvasDrawingVisual owner)
        : base(effect, owner)
    {
        IsMaskRequired = true;
    }

    protected override void OnAttaching()
    {
        Target = Owner.OverlayContent;

        base.OnAttaching();
    }

    protected override void OnAttached()
    {
        base.OnAttached();

        Overlay = new OwnedDrawingVisual(this);
        Target.Children.Add(Overlay);
    }

    protected override void OnDetached()
    {
        base.OnDetached();

        Target.Children.Remove(Overlay);
        Overlay = null;
    }

    protected override bool OnUpdating()
    {
        Overlay.IsVisible = Owner.IsItemVisible;

        // Captured before the base update runs, so the duplicate check uses the layer as it was at
        // this point.
        var targetContent = Target;

        base.OnUpdating();

        // Avoid drawing multiple overlay effects that have the same colour to avoid 
        // multiple renderings of the same effect.  This can happen if an item has internal items.
        bool hasEquivalentOverlay = targetContent.Children
            .OfType<OwnedDrawingVisual>().ToArray()
            .Where(d => d.Owner is OverlayEffectRenderer r && r != this && r.Overlay.Drawing is not null && r.Effect.IsEquivalent(Effect))
            .Any();
        if (hasEquivalentOverlay)
        {
            // Clearing the source empties the group and marks the render invalid.
            Overlay.SourceDrawing = null;
            return false;
        }

        var area = new RectangleGeometry(Owner.Item.Bounds.ToRect());
        var brush = new SolidColorBrush(Effect.Color.ToWpfColor());
        var drawing = new GeometryDrawing(brush, null, area);
        // Freezing makes the drawing immutable, which lets WPF skip change tracking for it.
        drawing.Freeze();

        Overlay.SourceDrawing = drawing;
        // Render only redraws when the new source has invalidated it and the visual is attached to
        // a presentation source.
        Overlay.Render();
        return true;
    }

    private OwnedDrawingVisual Overlay { get; set; } = default!;
}
