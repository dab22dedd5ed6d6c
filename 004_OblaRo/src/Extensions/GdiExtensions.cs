/*
 * Converts the library's own brushes and colors into System.Drawing GDI+ objects. The general
 * ToGdiBrush dispatches on the brush type. A solid brush becomes a SolidBrush, and a linear
 * gradient becomes a two-color LinearGradientBrush only when both endpoints are given; any other
 * case yields null. Each brush is newly created and disposable.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using OblaRo.Collections;
using OnDrawingBrush = OblaRo.Drawing.Brush;
using OnDrawingColor = OblaRo.Drawing.Color;
using OnDrawingLinearGradientBrush = OblaRo.Drawing.LinearGradientBrush;
using OnDrawingSolidColorBrush = OblaRo.Drawing.SolidColorBrush;
using OnSpatialPoint = OblaRo.Spatial.Point;

namespace OblaRo.Extensions;

public static class GdiExtensions
{
    public static Brush? ToGdiBrush(
        this OnDrawingBrush brush, OnSpatialPoint? gradientBegin, OnSpatialPoint? gradientEnd)
    {
        switch (brush)
        {
            case OnDrawingSolidColorBrush solidColorBrush:
                return solidColorBrush.ToGdiBrush();
            case OnDrawingLinearGradientBrush linearGradientBrush
                when gradientBegin.HasValue && gradientEnd.HasValue:
                return linearGradientBrush.ToGdiBrush(gradientBegin.Value, gradientEnd.Value);
        }

        return null;
    }

    public static Color ToGdiColor(this OnDrawingColor color)
    {
        // Alpha and all three channels are copied unchanged.
        return Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    private static SolidBrush ToGdiBrush(this OnDrawingColor color)
    {
        var gdiColor = color.ToGdiColor();
        return new SolidBrush(gdiColor);
    }

    public static Brush? ToGdiBrush(this OnDrawingSolidColorBrush? brush)
    {
        if (brush != null)
            return brush.Color.ToGdiBrush();

        return null;
    }

    public static Brush? ToGdiBrush(
        this OnDrawingLinearGradientBrush? brush,
        OnSpatialPoint begin,
        OnSpatialPoint end)
    {
        // Stops are sorted by ascending Offset so that First and Last are the extreme stops. For
        // offsets 0.5, 0 and 1, the colors at 0 and 1 are used, and the middle stop is dropped.
        var colors = ((IndexedList<OblaRo.Drawing.GradientStop>)brush!.Stops).ReadOnly
            .OrderBy(r => r.Offset)
            .ToReadOnly();

        // A single stop becomes a solid brush of its color, and no stops gives null.
        if (colors.Count == 1)
            return colors[0].Color.ToGdiBrush();

        if (colors.Count == 0)
            return null;

        // The color of the lowest stop is placed at begin and the color of the highest at end; the
        // offsets themselves do not position the colors.
        return new LinearGradientBrush(
            new Point(begin.X.ToInt32(), begin.Y.ToInt32()),
            new Point(end.X.ToInt32(), end.Y.ToInt32()),
            colors.First().Color.ToGdiColor(),
            colors.Last().Color.ToGdiColor());
    }
}
