/*
 * Draws a rounded outline around matched controls using WPF adorners. Callers keep a dictionary of
 * outlined elements: Add attaches one adorner per element and records it, and RemoveAll detaches
 * every recorded adorner and empties the dictionary. Hit testing is off, so the outlined control
 * still gets input.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace OblaRo.Views.Preferences;

/// <summary>
/// Adorner that paints the search-match highlight on an existing
/// control in the Preferences dialog.
/// </summary>
public sealed class PreferencesSearchMatchAdorner : Adorner
{
    /// <summary>
    /// Distance the outline extends past each edge of the adorned element.
    /// </summary>
    private const double Padding = 1.0;

    private readonly Pen _pen;

    private PreferencesSearchMatchAdorner(UIElement adornedElement, Brush stroke)
        : base(adornedElement)
    {
        this.IsHitTestVisible = false;
        this.Opacity = 1.0;

        _pen = new Pen(stroke, 2.0);

        if (_pen.CanFreeze)
        {
            _pen.Freeze();
        }
    }

    public static void Add(FrameworkElement element, Dictionary<FrameworkElement, PreferencesSearchMatchAdorner> applied)
    {
        // A repeat call for an element already recorded keeps its existing outline and adds no
        // duplicate.
        if (applied.ContainsKey(element))
        {
            return;
        }

        var layer = AdornerLayer.GetAdornerLayer(element);
        // With no adorner layer above the element, nothing is drawn or recorded.
        if (layer is null)
        {
            return;
        }

        var stroke = new SolidColorBrush(Color.FromArgb(255, 0x66, 0xBB, 0xFF));
        var adorner = new PreferencesSearchMatchAdorner(element, stroke);
        layer.Add(adorner);
        applied[element] = adorner;
    }

    public static void RemoveAll(Dictionary<FrameworkElement, PreferencesSearchMatchAdorner> applied)
    {
        foreach (var (element, adorner) in applied)
        {
            // Elements whose layer is now gone are skipped, but the dictionary is still cleared.
            AdornerLayer.GetAdornerLayer(element)?.Remove(adorner);
        }

        applied.Clear();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // A 100x20 element inflated by 1 gives a rectangle at (-1,-1) sized 102x22.
        var rect = new Rect(this.AdornedElement.RenderSize);
        rect.Inflate(Padding, Padding);
        drawingContext.DrawRoundedRectangle(null, _pen, rect, radiusX: 4, radiusY: 4);
    }
}
