using System;
using System.Collections.Generic;
using System.Linq;
using iTextSharp.text.pdf;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Draws a <see cref="CanvasDrawing"/> into PDF content as vectors: shapes with their fill and
/// stroke, text in the standard PDF font nearest its family. Coordinates are the drawing's own,
/// with y running down, so the caller sets the page mapping first.
/// </summary>
internal static class TextSharpDrawingExtensions
{
    /// <summary>
    /// Points per outline of rounded shapes.
    /// </summary>
    private const int Accuracy = 64;

    /// <summary>
    /// Draws the drawing and its visible children. As in the image stamper, the root's own
    /// transform is left out and every child's is applied.
    /// </summary>
    public static void Draw(this PdfContentByte content, CanvasDrawing drawing, bool isRoot = true)
    {
        if (!drawing.IsVisible)
            return;

        content.SaveState();

        if (!isRoot)
        {
            var m = drawing.Transforms.ToParent;
            content.ConcatCtm(m.M11, m.M21, m.M12, m.M22, m.M13, m.M23);
        }

        if (drawing is TextDrawing text)
            content.DrawText(text);
        else
            content.DrawShape(drawing.Shape, drawing.Style);

        foreach (var child in drawing.Children.ReadOnly.OrderBy(c => c.ZIndex))
            content.Draw(child, false);

        content.RestoreState();
    }

    private static void DrawShape(this PdfContentByte content, Shape shape, Style style)
    {
        var stroke = (style as StrokedStyle)?.Stroke;
        var strokeColor = stroke?.Thickness > 0 ? stroke.Brush?.PredominantColor : null;
        var fillColor = (style as FilledStyle)?.Fill?.PredominantColor;

        IReadOnlyList<Point> points;
        var isClosed = true;
        switch (shape)
        {
            case Ellipse ellipse:
                points = ((Shape)ellipse.ToOutline(Accuracy)).Points;
                break;
            case Rectangle rectangle:
                points = ((Shape)rectangle.ToOutline(Accuracy)).Points;
                break;
            case Arrow arrow:
                // The arrow's outline is filled in its stroke colour when it has no fill.
                points = ((Shape)arrow.ToOutline(stroke?.Thickness ?? 0f)).Points;
                fillColor ??= strokeColor;
                break;
            default:
                points = shape.Points;
                isClosed = shape.IsClosed;
                break;
        }

        if (!isClosed)
            fillColor = null;

        if (points.Count < 2 || (fillColor == null && strokeColor == null))
            return;

        content.SetColors(style.Opacity, fillColor, strokeColor);
        if (strokeColor != null)
        {
            var round = stroke!.JointStyle == StrokeJointStyle.Round;
            content.SetLineWidth(stroke.Thickness);
            content.SetLineJoin(round ? PdfContentByte.LINE_JOIN_ROUND : PdfContentByte.LINE_JOIN_MITER);
            content.SetLineCap(round ? PdfContentByte.LINE_CAP_ROUND : PdfContentByte.LINE_CAP_PROJECTING_SQUARE);
        }

        content.MoveTo(points[0].X, points[0].Y);
        for (var i = 1; i < points.Count; i++)
            content.LineTo(points[i].X, points[i].Y);

        if (isClosed)
            content.ClosePath();

        if (fillColor != null && strokeColor != null)
            content.FillStroke();
        else if (fillColor != null)
            content.Fill();
        else
            content.Stroke();
    }

    /// <summary>
    /// Draws the text with the top of its line at the local origin.
    /// </summary>
    private static void DrawText(this PdfContentByte content, TextDrawing text)
    {
        var value = text.Text;
        if (string.IsNullOrEmpty(value))
            return;

        var format = text.Style.Format;
        var font = GetFont(format);
        var size = format.FontSize;
        var color = text.Style.Fill?.PredominantColor ?? Colors.Black;
        var baseline = font.GetFontDescriptor(BaseFont.ASCENT, size);

        content.SetColors(text.Style.Opacity, color, color);

        // Glyphs run up in PDF space, so the text matrix turns them back over in y-down space.
        content.BeginText();
        content.SetFontAndSize(font, size);
        content.SetTextMatrix(1, 0, 0, -1, 0, baseline);
        content.ShowText(value);
        content.EndText();

        if (format.IsUnderlined)
        {
            // The underline position is below the baseline in glyph space, so it is subtracted.
            var y = baseline - font.GetFontDescriptor(BaseFont.UNDERLINE_POSITION, size);
            content.SetLineWidth(font.GetFontDescriptor(BaseFont.UNDERLINE_THICKNESS, size));
            content.MoveTo(0, y);
            content.LineTo(font.GetWidthPoint(value, size), y);
            content.Stroke();
        }
    }

    private static void SetColors(this PdfContentByte content, float opacity, Color? fill, Color? stroke)
    {
        if (fill is { } f)
            content.SetRgbColorFill(f.R, f.G, f.B);
        if (stroke is { } s)
            content.SetRgbColorStroke(s.R, s.G, s.B);

        var fillOpacity = (fill?.A ?? 255) / 255f * opacity;
        var strokeOpacity = (stroke?.A ?? 255) / 255f * opacity;
        if (fillOpacity < 1f || strokeOpacity < 1f)
            content.SetGState(new PdfGState { FillOpacity = fillOpacity, StrokeOpacity = strokeOpacity });
    }

    /// <summary>
    /// Picks the standard PDF font of the family (Courier, Times, else Helvetica, which has
    /// Arial's metrics) in the weight and slant of the format.
    /// </summary>
    private static BaseFont GetFont(TextFormat format)
    {
        var family = format.FontFamily ?? string.Empty;
        string[] names =
            family.Contains("Courier", StringComparison.OrdinalIgnoreCase)
                ? [BaseFont.COURIER, BaseFont.COURIER_BOLD, BaseFont.COURIER_OBLIQUE, BaseFont.COURIER_BOLDOBLIQUE]
            : family.Contains("Times", StringComparison.OrdinalIgnoreCase)
                ? [BaseFont.TIMES_ROMAN, BaseFont.TIMES_BOLD, BaseFont.TIMES_ITALIC, BaseFont.TIMES_BOLDITALIC]
                : [BaseFont.HELVETICA, BaseFont.HELVETICA_BOLD, BaseFont.HELVETICA_OBLIQUE, BaseFont.HELVETICA_BOLDOBLIQUE];

        var index = (format.Weight >= TextWeight.SemiBold ? 1 : 0) + (format.IsItalic ? 2 : 0);
        return BaseFont.CreateFont(names[index], BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
    }
}
