/*
 * Converts the program's own shapes into frozen WPF geometry that draws only outlines, shifted so
 * that `origin` lands at (0,0). `Combine` converts each shape with `ToWpfOutline` and stacks the
 * results in one frozen group. `ToWpfOutline` picks a WPF form by shape kind: an ellipse, a
 * rounded rectangle, or a point-by-point outline built by `PolyOutline`. Any other shape falls
 * back to its bounding rectangle.
 */
using System.Collections.Immutable;
using System.Windows.Media;

using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

/// <summary>Converts core geometry into frozen WPF outline geometry, offset by an origin.</summary>
internal static class IndicatorGeometry
{
    public static Geometry Combine(IEnumerable<OblaRo.Graphics.Geometry> geometries, Point origin)
    {
        // Each child added here is already frozen by `ToWpfOutline`, so the frozen group holds
        // only frozen parts.
        var stacked = new GeometryGroup();

        foreach (var geo in geometries)
        {
            stacked.Children.Add(ToWpfOutline(geo, origin));
        }

        stacked.Freeze();

        return stacked;
    }

    public static Geometry ToWpfOutline(OblaRo.Graphics.Geometry geo, Point origin)
    {
        switch (geo)
        {
            case OblaRo.Graphics.Geometry.Ellipse ellipse:
                // Example: bounds at (10,20) sized 40×20 with origin (10,20) give center (30,30),
                // a local center (20,10) and radii 20 and 10.
                var center = ellipse.Bounds.Center;

                return Frozen(new EllipseGeometry(
                    new System.Windows.Point(center.X - origin.X, center.Y - origin.Y),
                    ellipse.Bounds.Width / 2,
                    ellipse.Bounds.Height / 2));

            // A rectangle with an empty corner radius does not match here; unless a later case
            // takes it, the bounds fallback at the end draws it as a plain rectangle.
            case OblaRo.Graphics.Geometry.Rectangle rect when !rect.CornerRadius.IsEmpty:
                return Frozen(new RectangleGeometry(
                    ToLocalRect(rect.Bounds, origin),
                    rect.CornerRadius.Width,
                    rect.CornerRadius.Height));

            case OblaRo.Graphics.Geometry.Polygon polygon:
                return PolyOutline(polygon.Points, origin, closed: true);

            // A union is drawn as one closed outline for each run from `RunOutlines`, all grouped
            // into one geometry.
            case OblaRo.Graphics.Geometry.RectangleUnion union:
                var runs = new GeometryGroup();

                foreach (var run in union.RunOutlines())
                {
                    runs.Children.Add(PolyOutline(run, origin, closed: true));
                }

                return Frozen(runs);

            case OblaRo.Graphics.Geometry.Polyline polyline:
                return PolyOutline(polyline.Points, origin, closed: false);

            // A strip is traced as one closed outline through its points in order, not triangle by
            // triangle.
            case OblaRo.Graphics.Geometry.TriangleStrip strip:
                return PolyOutline(strip.Points, origin, closed: true);

            case OblaRo.Graphics.Geometry.Line line:
                return PolyOutline([line.Head, line.Tail], origin, closed: false);
        }

        // This is the fallback for every shape no case above returned for: its bounds, shifted by
        // the origin.
        return Frozen(new RectangleGeometry(ToLocalRect(geo.Bounds, origin)));
    }

    private static System.Windows.Rect ToLocalRect(Extent bounds, Point origin) =>
        new(bounds.X - origin.X, bounds.Y - origin.Y, bounds.Width, bounds.Height);

    /// <summary>An outline tracing the given points rather than their filled interior.</summary>
    private static Geometry PolyOutline(
        IReadOnlyList<Point> points, Point origin, bool closed)
    {
        var geometry = new StreamGeometry();

        // With fewer than two points, the figure is skipped and an empty but frozen geometry is
        // returned.
        if (points.Count >= 2)
        {
            // The `using` scope ends with this `if` block, so the context is closed and the figure
            // committed before `Frozen` runs.
            using var outline = geometry.Open();

            // `isFilled: false` leaves the interior out, so only the traced edge is drawn.
            // `closed` adds the segment back to the first point.
            outline.BeginFigure(
                new System.Windows.Point(points[0].X - origin.X, points[0].Y - origin.Y),
                isFilled: false,
                isClosed: closed);

            var rest = new System.Windows.Point[points.Count - 1];

            for (int i = 1; i < points.Count; i++)
            {
                rest[i - 1] = new System.Windows.Point(points[i].X - origin.X, points[i].Y - origin.Y);
            }

            // The second argument strokes every segment, and the third turns smooth joins off.
            outline.PolyLineTo(rest, true, false);
        }

        return Frozen(geometry);
    }

    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();

        return geometry;
    }
}
