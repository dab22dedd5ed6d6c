/*
 * Draws a translucent hover outline for one visual. The outline follows the visual's geometry
 * mapped through the given transform, and the control sits on those bounds grown by a fixed
 * border; WithTransform rebuilds it from the same content instead of changing this one.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics;
using GraphicsColor = OblaRo.Graphics.Color;
using WpfPath = System.Windows.Shapes.Path;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

public sealed class HoverIndicator : Indicator
{
    public HoverIndicator(IndicatorVisual content, IScaleTranslateMatrix transform) : base(transform)
    {
        Content = content;
        // Place the indicator on the transformed geometry's bounds, outset by the border.
        var geo = content.Geometry.Transform(transform);
        var b = geo.Bounds;
        // The origin and the translation use the same corner, so the outline's local coordinates
        // match the control's position; bounds at (10, 20) sized 100 by 50 give a corner at (8,
        // 18) and a size of 104 by 54.
        var origin = new Spatial.Point(b.X - InnerBorderThickness, b.Y - InnerBorderThickness);
        RenderTransform = new TranslateTransform(b.X - InnerBorderThickness, b.Y - InnerBorderThickness);
        Width = b.Width + 2 * InnerBorderThickness;
        Height = b.Height + 2 * InnerBorderThickness;

        // Hover ring outline, outset by the inner border.
        var path = new WpfPath
        {
            Data = IndicatorGeometry.ToWpfOutline(geo, origin),
            Stroke = new SolidColorBrush(new GraphicsColor("#3366ff").ToWpfColor()),
            StrokeThickness = 2,
            StrokeLineJoin = PenLineJoin.Round,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        Children.Add(path);
    }

    public override Indicator WithTransform(IScaleTranslateMatrix transform) => new HoverIndicator(Content, transform);

    public IndicatorVisual Content { get; init; }

    private const float InnerBorderThickness = 2f;
}
