using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace OblaRo.Views;

/// <summary>
/// Transient outline drawn over the revealed preference element: flashes a few times, then removes
/// itself — see the center of attention without a persistent highlight. An adorner
/// (not a box-shadow) so it still fades where the element's opaque surface covers the element's own bounds.
/// </summary>
public sealed class PreferencesSearchHighlightAdorner : Adorner
{
    private const double Padding = 1.0;
    private const double StrokeThickness = 2.0;
    private const int FlashCount = 3;

    private static readonly TimeSpan FadeDuration = TimeSpan.FromSeconds(0.25);

    private readonly Pen _pen;
    private readonly Brush? _brush;

    private PreferencesSearchHighlightAdorner(UIElement adornedElement, Brush stroke, Brush? fill = null)
        : base(adornedElement)
    {
        // Hit testing is off so the overlay never takes clicks away from the element it outlines.
        IsHitTestVisible = false;
        _pen = new Pen(stroke, StrokeThickness);
        if (_pen.CanFreeze)
        {
            // A frozen pen can be shared by rendering without change tracking.
            _pen.Freeze();
        }

        _brush = fill;
    }

    /// <summary>Draws a revealed element's transient highlight; the adorner self-fades and self-removes.</summary>
    public static void Show(FrameworkElement element)
    {
        var layer = AdornerLayer.GetAdornerLayer(element);
        // Without an adorner decorator above the element there is nothing to draw on, so no flash
        // is shown.
        if (layer is null)
        {
            return;
        }

        var stroke = Brushes.White;
        var fill = new SolidColorBrush(Color.FromArgb(255, 102, 187, 255));
        var adorner = new PreferencesSearchHighlightAdorner(element, stroke, fill);
        layer.Add(adorner);

        // Fades out from full strength, repeated a few times, then the adorner goes away.
        var flash = new DoubleAnimation(1.0, 0.0, FadeDuration) { RepeatBehavior = new RepeatBehavior(FlashCount) };
        // Removal on completion is the only cleanup; the adorner stays if the animation is
        // replaced before it finishes.
        flash.Completed += (_, _) => layer.Remove(adorner);

        adorner.BeginAnimation(OpacityProperty, flash);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var bounds = new Rect(AdornedElement.RenderSize);
        // Grows the outline one pixel beyond the element on every side, so the stroke does not
        // cover its edge.
        bounds.Inflate(Padding, Padding);
        drawingContext.DrawRoundedRectangle(_brush, _pen, bounds, 4.0, 4.0);
    }
}
