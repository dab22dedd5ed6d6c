/*
 * Draws an outline for an indicator appearance. The geometry is mapped through the transform, and
 * the control is placed on its bounds grown by the widest stroke; it then adds an optional halo
 * stroke and a main stroke that may be dashed. WithTransform rebuilds the indicator from the
 * stored appearance.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

public sealed class PlacementIndicator : Indicator
{
    public PlacementIndicator(IndicatorAppearance appearance, IScaleTranslateMatrix transform) : base(transform)
    {
        Appearance = appearance;
        // Place the indicator on the transformed geometry's bounds, outset by the stroke.
        var geo = appearance.Geometry.Transform(transform);
        var b = geo.Bounds;

        float haloThickness = appearance.Thickness + HaloExtraThickness;
        // With a halo, the wider halo stroke sets the outset; thickness 2 gives a halo of 5, so
        // bounds at (10, 20) sized 100 by 50 become a control at (5, 15) sized 110 by 60, or (8,
        // 18) and 104 by 54 without a halo.
        float inflate = appearance.Halo.HasValue ? haloThickness : appearance.Thickness;
        var origin = new Spatial.Point(b.X - inflate, b.Y - inflate);

        RenderTransform = new TranslateTransform(b.X - inflate, b.Y - inflate);
        Width = b.Width + 2 * inflate;
        Height = b.Height + 2 * inflate;

        var wpfGeo = IndicatorGeometry.ToWpfOutline(geo, origin);

        // The halo is added first so it renders beneath the main stroke.
        if (appearance.Halo is { } halo)
        {
            Children.Add(new System.Windows.Shapes.Path
            {
                Data = wpfGeo,
                Stroke = new SolidColorBrush(halo.ToWpfColor()),
                StrokeThickness = haloThickness,
                StrokeLineJoin = PenLineJoin.Round,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false
            });
        }

        var path = new System.Windows.Shapes.Path
        {
            Data = wpfGeo,
            Stroke = new SolidColorBrush(appearance.Color.ToWpfColor()),
            StrokeThickness = appearance.Thickness,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        if (appearance.Dashed)
        {
            // Dash lengths scale with stroke thickness, so a 2-wide stroke gets dashes of 8 with
            // gaps of 6.
            path.StrokeDashArray = new DoubleCollection { 4, 3 };
        }
        Children.Add(path);
    }

    public IndicatorAppearance Appearance { get; init; }

    public override Indicator WithTransform(IScaleTranslateMatrix transform) => new PlacementIndicator(Appearance, transform);

    private const float HaloExtraThickness = 3f;
}
