// Stand-in for QuestPDF (not served here): the content a slot can hold (a row, an image, a Skia canvas).
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class ElementExtensions
{
    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        ((Container)container).Content = row.Draw;
    }

    /// <summary>An image file, decoded when the page is drawn.</summary>
    public static void Image(this IContainer container, string filePath, ImageScaling scaling)
    {
        ((Container)container).Content = (canvas, area) =>
        {
            using var image = SKImage.FromEncodedData(filePath)
                ?? throw new ArgumentException($"'{filePath}' is no image.", nameof(filePath));
            // FitArea: the largest size that fits the slot with the image's aspect ratio.
            float scale = Math.Min(area.Width / image.Width, area.Height / image.Height);
            canvas.DrawImage(image, SKRect.Create(area.Left, area.Top, image.Width * scale, image.Height * scale),
                new SKSamplingOptions(SKCubicResampler.Mitchell));
        };
    }

    /// <summary>Draws with Skia in the slot's own coordinates (points), clipped to the slot.</summary>
    public static void Canvas(this IContainer container, Action<SKCanvas, SKSize> handler)
    {
        ((Container)container).Content = (canvas, area) =>
        {
            canvas.Save();
            canvas.Translate(area.Left, area.Top);
            canvas.ClipRect(SKRect.Create(area.Size));
            handler(canvas, area.Size);
            canvas.Restore();
        };
    }
}
