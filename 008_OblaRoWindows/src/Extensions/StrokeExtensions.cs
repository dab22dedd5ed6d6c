using System.Windows.Media;
using OblaRo.Graphics;

namespace OblaRo.Windows.Extensions;

/// <summary>
/// Strokes as WPF pens, for the controls of this assembly.
/// </summary>
internal static class StrokeExtensions
{
    /// <summary>
    /// A frozen pen of the stroke's thickness and solid color; null for other brushes or no thickness.
    /// </summary>
    internal static Pen? ToWpfPen(this Stroke? stroke)
    {
        if (stroke?.Brush is not OblaRo.Graphics.Brush.SolidColor solid || !(stroke.Thickness > 0))
            return null;

        var color = solid.Color;
        var pen = new Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B)), stroke.Thickness);
        pen.Freeze();
        return pen;
    }
}
