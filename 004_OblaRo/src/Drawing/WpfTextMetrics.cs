using System.Windows.Media;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Drawing;

/// <summary>
/// Text measured by WPF's <see cref="FormattedText"/>, placed at a position and scaled to a size.
/// </summary>
public class WpfTextMetrics : TextMetrics
{
    public WpfTextMetrics(string text, ITextFormat format, double pixelsPerDip = 1)
        : base(text, format)
    {
        Measure(pixelsPerDip);
        SetBounds(new Point(0, 0), NaturalSize);
    }

    public WpfTextMetrics(string text, ITextFormat format, Point position, Vector scale, double pixelsPerDip = 1)
        : base(text, format)
    {
        Measure(pixelsPerDip);
        SetBounds(position, NaturalSize, new Size(NaturalSize.Width * scale.X, NaturalSize.Height * scale.Y));
    }

    public WpfTextMetrics(string text, ITextFormat format, Point position, Size scaledSize, double pixelsPerDip = 1)
        : base(text, format)
    {
        Measure(pixelsPerDip);
        SetBounds(position, NaturalSize, scaledSize);
    }

    /// <summary>
    /// The formatted text at its natural size.
    /// </summary>
    public FormattedText FormattedText { get; private set; }

    /// <summary>
    /// The outline of the text, placed and scaled to <see cref="TextMetrics.Bounds"/>.
    /// </summary>
    public Geometry Geometry
    {
        get
        {
            var geometry = FormattedText.BuildGeometry(new System.Windows.Point(0, 0));
            var scale = Transform.Scale;
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scale.X, scale.Y));
            group.Children.Add(new TranslateTransform(Bounds.X, Bounds.Y));
            geometry.Transform = group;
            return geometry;
        }
    }

    private void Measure(double pixelsPerDip)
    {
        var formatted = Format.FormatText(Text ?? string.Empty, pixelsPerDip);
        FormattedText = formatted;

        var natural = new Size((float) formatted.WidthIncludingTrailingWhitespace, (float) formatted.Height);

        // The ink ends OverhangAfter below the last line and spans Extent upwards from there.
        var inkBottom = formatted.Height + formatted.OverhangAfter;
        NaturalGlyphBounds = new Extent((float) formatted.OverhangLeading, (float) (inkBottom - formatted.Extent),
            (float) formatted.Width, (float) formatted.Extent);
        NaturalBaseline = (float) formatted.Baseline;
        NaturalLineHeight = (float) (formatted.LineHeight > 0 ? formatted.LineHeight : formatted.Height);

        SetBounds(new Point(0, 0), natural);
    }
}
