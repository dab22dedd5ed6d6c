using static OblaRo.Graphics.Brush;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Extensions to convert from native types to Skia types.
/// </summary>
public static class SKPaintExtensions
{
    /// <summary>
    /// Converts any style into a SkiaSharp paint.
    /// </summary>
    /// <param name="style">The native style.</param>
    /// <returns>A painting instance.</returns>
    public static SKPaint ToSKPaint(this Style style)
    {
        return ToSKPaint(style, true, true);
    }

    /// <summary>
    /// Converts a fill style into a SkiaSharp paint.
    /// </summary>
    /// <param name="style">The native style.</param>
    /// <returns>A painting instance.</returns>
    public static SKPaint ToSKPaintFill(this Style style)
    {
        return ToSKPaint(style, false, true);
    }

    /// <summary>
    /// Converts a stroke style into a SkiaSharp paint.
    /// </summary>
    /// <param name="style">The native style.</param>
    /// <returns>A painting instance.</returns>
    public static SKPaint ToSKPaintStroke(this Style style)
    {
        return ToSKPaint(style, true, false);
    }

    private static SKPaint ToSKPaint(this Style style, bool includeStroke, bool includeFill)
    {
        SKPaint paint = new ()
        {
            BlendMode = style.BlendMode.ToSKBlendMode ()
        };

        bool enableStroke = false;
        bool enableFill = false;

        if (includeStroke)
        {
            // Stroke is applied before fill; each setter promotes the style to StrokeAndFill when
            // the other side is already set, and the final style is then fixed explicitly below.
            enableStroke = paint.SetStroke (style);
        }

        if (includeFill)
        {
            enableFill = paint.SetFill (style);
        }

        if (enableStroke && enableFill)
        {
            paint.Style = SKPaintStyle.StrokeAndFill;
        }
        else if (enableStroke)
        {
            paint.Style = SKPaintStyle.Stroke;
        }
        else
        {
            // With neither stroke nor fill enabled the paint still ends up as Fill, with a
            // transparent colour.
            paint.Style = SKPaintStyle.Fill;
            if (!enableFill)
            {
                paint.Color = SKColors.Transparent;
            }
        }

        return paint;
    }

    private static bool SetStroke (this SKPaint paint, Style style)
    {
        Stroke? stroke = style.Stroke;

        // The negated comparison also rejects a NaN thickness, and anything under 0.01 is treated
        // as no stroke.
        if (stroke is null || !(style.Stroke.Thickness >= .01f) || style.Stroke.Brush is Empty)
        {
            return false;
        }

        paint.IsAntialias = true;
        paint.StrokeWidth = stroke.Thickness;
        paint.StrokeJoin = stroke.JointStyle.ToSKStrokeJoin ();
        paint.StrokeCap = stroke.JointStyle.ToSKStrokeCap ();
        paint.Style = paint.Style == SKPaintStyle.Fill ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Stroke;
        // Non-solid brushes fall back to white, so gradients or images come through as plain white
        // with the style opacity applied.
        paint.Color = (style.Stroke.Brush is SolidColor solid ? solid.Color : Colors.White).MultiplyOpacity (style.Opacity).ToSKColor();

        return true;
    }

    private static bool SetFill (this SKPaint paint, Style style)
    {
        if (style.Fill is Empty)
        {
            return false;
        }

        paint.IsAntialias = true;
        paint.Style = paint.Style == SKPaintStyle.Stroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill;
        // As with stroke, fill colour overwrites any stroke colour, so with both enabled a single
        // paint carries only the fill colour.
        paint.Color = (style.Fill is SolidColor solid ? solid.Color : Colors.White).MultiplyOpacity (style.Opacity).ToSKColor ();

        return true;
    }
}
