using System.Collections.Immutable;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;
using static OblaRo.Graphics.Geometry;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Extensions for converting engine graphics types to Skia types.
/// </summary>
public static class SkiaGraphicsExtensions
{
    /// <summary>
    /// Converts a <see cref="StrokeJointStyle"/> to an <see cref="SKStrokeJoin"/>.
    /// </summary>
    /// <param name="s">The stroke joint style.</param>
    /// <returns>The corresponding Skia stroke join value.</returns>
    public static SKStrokeJoin ToSKStrokeJoin(this StrokeJointStyle s) => s == StrokeJointStyle.Round ? SKStrokeJoin.Round : SKStrokeJoin.Miter;

    /// <summary>
    /// Converts a <see cref="StrokeJointStyle"/> to an <see cref="SKStrokeCap"/>.
    /// </summary>
    /// <param name="s">The stroke joint style.</param>
    /// <returns>The corresponding Skia stroke cap value.</returns>
    public static SKStrokeCap ToSKStrokeCap(this StrokeJointStyle s) => s == StrokeJointStyle.Round ? SKStrokeCap.Round : SKStrokeCap.Square;

    /// <summary>
    /// Converts an <see cref="ImagePixelFormat"/> to an <see cref="SKColorType"/>.
    /// </summary>
    /// <param name="f">The image pixel format.</param>
    /// <returns>The corresponding Skia color type.</returns>
    public static SKColorType ToSKColorType(this ImagePixelFormat f) => f == ImagePixelFormat.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Unknown;

    /// <summary>
    /// Converts a <see cref="TextWeight"/> to an <see cref="SKFontStyleWeight"/>.
    /// </summary>
    /// <param name="w">The text weight.</param>
    /// <returns>The corresponding Skia font weight.</returns>
    public static SKFontStyleWeight ToSKFontWeight(this TextWeight w) => w switch {
        TextWeight.Thin => SKFontStyleWeight.Thin,
        TextWeight.ExtraLight => SKFontStyleWeight.ExtraLight,
        TextWeight.Light => SKFontStyleWeight.Light,
        TextWeight.Normal => SKFontStyleWeight.Normal,
        TextWeight.Medium => SKFontStyleWeight.Medium,
        TextWeight.SemiBold => SKFontStyleWeight.SemiBold,
        TextWeight.Bold => SKFontStyleWeight.Bold,
        TextWeight.ExtraBold => SKFontStyleWeight.ExtraBold,
        TextWeight.Black => SKFontStyleWeight.Black,
        TextWeight.ExtraBlack => SKFontStyleWeight.ExtraBlack,
        _ => SKFontStyleWeight.Normal
    };

    /// <summary>
    /// Converts a rectangular geometry to an <see cref="SKRoundRect"/>.
    /// </summary>
    /// <param name="rect">The rectangular geometry.</param>
    /// <param name="cornerRadius">The corner radius.</param>
    /// <returns>The Skia round rectangle.</returns>
    public static SKRoundRect ToSKRoundRect(this Geometry.Rectangular rect, Size cornerRadius) => new(rect.Bounds.ToSKRect(), cornerRadius.Width, cornerRadius.Height);

    /// <summary>
    /// Converts a rectangular geometry to an <see cref="SKRoundRect"/>.
    /// </summary>
    /// <param name="rect">The rectangular geometry.</param>
    /// <param name="radiusX">The x radius.</param>
    /// <param name="radiusY">The y radius.</param>
    /// <returns>The Skia round rectangle.</returns>
    public static SKRoundRect ToSKRoundRect(this Geometry.Rectangular rect, float radiusX, float radiusY) => new(rect.Bounds.ToSKRect(), radiusX, radiusY);

    /// <summary>
    /// Converts an engine <see cref="Color"/> to an <see cref="SKColor"/>.
    /// </summary>
    /// <param name="color">The engine color.</param>
    /// <returns>The Skia color.</returns>
    public static SKColor ToSKColor(this Color color) => new(color.R, color.G, color.B, color.A);

    /// <summary>
    /// Converts a nullable engine <see cref="Color"/> to a nullable <see cref="SKColor"/>.
    /// </summary>
    /// <param name="color">The nullable engine color.</param>
    /// <returns>The nullable Skia color.</returns>
    public static SKColor? ToSKColor(this Color? color) => !color.HasValue ? null : color.Value.ToSKColor();

    /// <summary>
    /// Converts a <see cref="BlendMode"/> to an <see cref="SKBlendMode"/>.
    /// </summary>
    /// <param name="b">The blend mode.</param>
    /// <returns>The corresponding Skia blend mode.</returns>
    public static SKBlendMode ToSKBlendMode(this BlendMode b) => b switch {
        BlendMode.Clear => SKBlendMode.Clear,
        BlendMode.Multiply => SKBlendMode.Multiply,
        BlendMode.Color => SKBlendMode.Color,
        BlendMode.Hue => SKBlendMode.Hue,
        BlendMode.HardLight => SKBlendMode.HardLight,
        BlendMode.Destination => SKBlendMode.Dst,
        BlendMode.DestinationAtop => SKBlendMode.DstATop,
        BlendMode.DestinationIn => SKBlendMode.DstIn,
        BlendMode.DestinationOut => SKBlendMode.DstOut,
        BlendMode.DestinationOver => SKBlendMode.DstOver,
        BlendMode.Difference => SKBlendMode.Difference,
        BlendMode.Exclude => SKBlendMode.Exclusion,
        BlendMode.Overlay => SKBlendMode.Overlay,
        BlendMode.Plus => SKBlendMode.Plus,
        BlendMode.Lighten => SKBlendMode.Lighten,
        BlendMode.ColorBurn => SKBlendMode.ColorBurn,
        BlendMode.ColorDodge => SKBlendMode.ColorDodge,
        BlendMode.Saturation => SKBlendMode.Saturation,
        BlendMode.SoftLight => SKBlendMode.SoftLight,
        BlendMode.Source => SKBlendMode.Src,
        BlendMode.SourceAtop => SKBlendMode.SrcATop,
        BlendMode.SourceIn => SKBlendMode.SrcIn,
        BlendMode.SourceOut => SKBlendMode.SrcOut,
        BlendMode.SourceOver => SKBlendMode.SrcOver,
        BlendMode.ExclusiveOr => SKBlendMode.Xor,
        BlendMode.Modulate => SKBlendMode.Modulate,
        BlendMode.Darken => SKBlendMode.Darken,
        BlendMode.Luminosity => SKBlendMode.Luminosity,
        BlendMode.Screen => SKBlendMode.Screen,
        _ => SKBlendMode.SrcOver
    };

    /// <summary>
    /// Converts a <see cref="TextFormat"/> to an <see cref="SKFont"/>.
    /// </summary>
    /// <param name="format">The text format.</param>
    /// <returns>The Skia font; in Skia's default face when the family's bundled face is missing,
    /// as SkiaSharp draws nothing with a null typeface.</returns>
    public static SKFont ToSKFont(this TextFormat format) => new(format.ToSKTypeface() ?? SKTypeface.Default, format.FontSize, 1.0f, 0.0f) { Subpixel = true };

    /// <summary>
    /// Converts a <see cref="Geometry"/> to an <see cref="SKPath"/>.
    /// </summary>
    /// <param name="geometry">The geometry.</param>
    /// <returns>The Skia path.</returns>
    public static SKPath ToSkPath(this Geometry geometry)
    {
        switch (geometry)
        {
            case Ellipse ellipse:
            {
                var path = new SKPath();
                path.AddOval(ellipse.Bounds.ToSKRect());

                return path;
            }
            case Rectangle rect:
            {
                // A non-empty corner radius gives a rounded rectangle; otherwise the corner points
                // are used as a closed polygon.
                if (!rect.CornerRadius.IsEmpty)
                {
                    var path = new SKPath();
                    path.AddRoundRect(new SKRoundRect(rect.Bounds.ToSKRect(), rect.CornerRadius.Width, rect.CornerRadius.Height));
                    return path;
                }

                return rect.Points.ToSKPath(true);
            }
            // A line is left open; only rectangles and polygons are closed.
            case Line line: return line.Points.ToSKPath();
            case Polyline line: return line.Points.ToSKPath();
            case Polygon polygon: return polygon.Points.ToSKPath(true);
            case RectangleUnion union: return union.ToSkPath();
            default: return new SKPath();
        }
    }

    /// <summary>
    /// Converts a <see cref="RectangleUnion"/> to an <see cref="SKPath"/>.
    /// </summary>
    /// <param name="union">The rectangle union.</param>
    /// <returns>The Skia path.</returns>
    public static SKPath ToSkPath(this RectangleUnion union)
    {
        // Winding fill makes areas where several run outlines overlap fill as one region instead
        // of cancelling each other.
        var path = new SKPath {
            FillType = SKPathFillType.Winding
        };
        // Without rows the outline is drawn with square corners, because the default size sends it
        // down the straight-edge path.
        var radius = union.HasRows ? union.CornerRadius : default;

        foreach (var outline in union.RunOutlines())
        {
            AppendRoundedOutline(path, outline, radius);
        }

        return path;
    }

    /// <summary>
    /// Appends an outline to the path, rounding each corner with a circular arc of <paramref name="radius"/>
    /// but never rounding a corner beyond half of an adjoining edge, so neighbouring corners blend instead
    /// of overlapping.
    /// </summary>
    static void AppendRoundedOutline(SKPath path, ImmutableArray<Point> points, Size radius)
    {
        int n = points.Length;
        // Fewer than three points cannot enclose an area, so nothing is added.
        if (n < 3)
        {
            return;
        }

        // Straight (but not round) fallback when the corners are zero.
        if (radius.Width <= 0 || radius.Height <= 0)
        {
            path.AddPoly(points.ToSkPoints().ToArray(), close: true);
            return;
        }

        // How far each corner is allowed to extend along its adjoining edges. Horizontal edges use the x radius;
        // others the y radius.
        float[] reach = new float[n];

        // reach[i] belongs to the edge from point i to point i+1, and both corners on that edge
        // may use up to that amount.
        for (int i = 0; i < n; i++)
        {
            var prev = points[i];
            var next = points[(i + 1) % n];

            // Corner extends along the edge towards `next`
            bool horizontal = Math.Abs(next.Y - prev.Y) <= Math.Abs(next.X - prev.X);
            // An edge counts as horizontal when its x span is at least its y span, so a 45-degree
            // edge counts as horizontal.
            float edgeLength = horizontal
                ? Math.Abs(next.X - prev.X)
                : Math.Abs(next.Y - prev.Y);
            // For example, a radius of 6 on an edge 10 long gives a reach of 5, half the edge. An
            // edge 4 long gives 0, so it stays square.
            float cornerRadius = horizontal ? radius.Width : radius.Height;

            // Don't round edges shorter than the radius
            // Otherwise, half edge as radius max
            reach[i] = edgeLength < cornerRadius
                ? 0
                : Math.Min(cornerRadius, edgeLength / 2);
        }

        // The point on an edge, at `distance` from one end.
        static SKPoint Along(Point from, Point towards, float distance) {
            // Along a zero-length edge the direction is zero, so the point returned is the start
            // point itself.
            var direction = Direction(from, towards);
            return new(from.X + direction.X * distance, from.Y + direction.Y * distance);
        }

        // Unit vector.
        static SKPoint Direction(Point from, Point to) {
            float dx = to.X - from.X;
            float dy = to.Y - from.Y;
            float length = MathF.Sqrt(dx * dx + dy * dy);

            // A repeated point gives a zero vector here rather than a division by zero producing
            // NaN coordinates.
            return length <= 0
                ? new SKPoint(0.0f, 0.0f)                       // Zero if zero length edge
                : new SKPoint(dx / length, dy / length);
        }

        // Where the fillet curve starts (on the edge prior) and ends (on the edge following)
        SKPoint ArcStart(int i) => Along(points[i], points[(i - 1 + n) % n], reach[(i - 1 + n) % n]);
        // Corner i uses the incoming edge's reach at its start and its own edge's reach at its
        // end. Each edge is shared by two corners and has one reach, so the two fillets on it at
        // most meet at its midpoint.
        SKPoint ArcEnd(int i) => Along(points[i], points[(i + 1) % n], reach[i]);

        // Drawing begins at the end of corner 0's fillet, and the loop ends back at index 0 (step
        // n). That way corner 0's fillet is drawn last and the path closes onto its start.
        path.MoveTo(ArcEnd(0));
        for (int step = 1; step <= n; step++)
        {
            int i = step % n;
            var point = points[i];
            float prevReach = reach[(i - 1 + n) % n], nextReach = reach[i];

            // If either adjoining edge has zero reach, the corner is left sharp: an arc needs room
            // along both edges.
            if (prevReach <= 0 || nextReach <= 0)
            {
                path.LineTo(point.X, point.Y);
                continue;
            }

            // Concave or convex corners are both rounded
            var arcStart = ArcStart(i);
            var arcEnd = ArcEnd(i); // On the following edge.
            path.LineTo(arcStart);

            // Turn direction at this corner, from the path's own traversal.
            var enteringDirection = Direction(points[(i - 1 + n) % n], point);
            var departingDirection = Direction(point, points[(i + 1) % n]);
            // The arc's x and y radii must follow the axes. If the incoming edge is horizontal,
            // its reach is the x radius and the outgoing edge's reach is the y radius. If not,
            // they are swapped.
            var arcRadius = Math.Abs(enteringDirection.Y) <= Math.Abs(enteringDirection.X)
                ? new SKPoint(prevReach, nextReach)
                : new SKPoint(nextReach, prevReach);

            // The sign of the cross product of the incoming and outgoing directions gives the
            // turn. A positive value, which is a clockwise turn in Skia's y-down coordinates,
            // sweeps clockwise. So convex and concave corners each bulge the right way.
            path.ArcTo(arcRadius, 0, SKPathArcSize.Small,
                enteringDirection.X * departingDirection.Y - enteringDirection.Y * departingDirection.X > 0
                    ? SKPathDirection.Clockwise
                    : SKPathDirection.CounterClockwise, arcEnd);
        }

        path.Close();
    }

    /// <summary>
    /// Converts a <see cref="TriangleStrip"/> to <see cref="SKVertices"/>.
    /// </summary>
    /// <param name="geometry">The triangle strip.</param>
    /// <returns>The Skia vertices.</returns>
    public static SKVertices ToSkVertices(this TriangleStrip geometry) => SKVertices.CreateCopy(
        SKVertexMode.TriangleStrip,
        geometry.Points.SelectToArray(p => p.ToSKPoint()),
        null
    );

    /// <summary>
    /// Converts a <see cref="SkiaContent.LinearGradient"/> brush to an <see cref="SKShader"/> for the given geometry.
    /// </summary>
    /// <param name="brush">The linear gradient.</param>
    /// <param name="geometry">The geometry.</param>
    /// <returns>The Skia shader.</returns>
    public static SKShader ToSkShader(this SkiaContent.LinearGradient brush, Geometry geometry)
        => geometry is TriangleStrip { Flow: { } flow } ? brush.ToSkShader(flow) : brush.ToSkShader(geometry.Bounds);

    /// <summary>
    /// Converts a <see cref="SkiaContent.LinearGradient"/> brush to an <see cref="SKShader"/> for the given bounds.
    /// </summary>
    /// <param name="brush">The linear gradient.</param>
    /// <param name="bounds">The bounds.</param>
    /// <returns>The Skia shader.</returns>
    public static SKShader ToSkShader(this SkiaContent.LinearGradient brush, Extent bounds)
    {
        // Gradient points are fractions of the bounds. For example, Begin (0, 0.5) in bounds left
        // 10, top 20, 100 by 40 gives (10, 40).
        var begin = new SKPoint(
            bounds.Left + (brush.Source.Begin.X * bounds.Width),
            bounds.Top + (brush.Source.Begin.Y * bounds.Height)
        );
        var end = new SKPoint(
            bounds.Left + (brush.Source.End.X * bounds.Width),
            bounds.Top + (brush.Source.End.Y * bounds.Height)
        );

        return brush.ToSkShader(begin, end);
    }

    /// <summary>
    /// Converts a <see cref="SkiaContent.LinearGradient"/> brush to an <see cref="SKShader"/> for a triangle strip flow axis.
    /// </summary>
    /// <param name="brush">The linear gradient.</param>
    /// <param name="flow">The flow axis.</param>
    /// <returns>The Skia shader.</returns>
    static SKShader ToSkShader(this SkiaContent.LinearGradient brush, TriangleStrip.FlowAxis flow)
    {
        // Here the gradient's Y runs along the flow axis and its X runs across it, along the axis
        // turned by 90 degrees. Both are scaled by the axis length. For example, axis (0,0)→(10,0)
        // and Begin (0.5, 1) give (10, 5).
        float axisX = flow.End.X - flow.Begin.X;
        float axisY = flow.End.Y - flow.Begin.Y;
        var begin = new SKPoint(
            flow.Begin.X + (brush.Source.Begin.Y * axisX) + (brush.Source.Begin.X * -axisY),
            flow.Begin.Y + (brush.Source.Begin.Y * axisY) + (brush.Source.Begin.X * axisX)
        );
        var end = new SKPoint(
            flow.Begin.X + (brush.Source.End.Y * axisX) + (brush.Source.End.X * -axisY),
            flow.Begin.Y + (brush.Source.End.Y * axisY) + (brush.Source.End.X * axisX)
        );

        return brush.ToSkShader(begin, end);
    }

    /// <summary>
    /// Converts a <see cref="SkiaContent.LinearGradient"/> brush to an <see cref="SKShader"/> between two points.
    /// </summary>
    /// <param name="brush">The linear gradient.</param>
    /// <param name="begin">The begin point.</param>
    /// <param name="end">The end point.</param>
    /// <returns>The Skia shader.</returns>
    static SKShader ToSkShader(this SkiaContent.LinearGradient brush, SKPoint begin, SKPoint end)
    {
        // The stops are sorted by offset first, because Skia expects gradient positions in
        // ascending order. Colours and offsets stay paired through the sort.
        var sortedStops = brush.Source.Stops
            .OrderBy(s => s.Offset)
            .ToList();
        var colors = sortedStops.SelectToArray(s => s.Color.ToSKColor());
        var stops = sortedStops.SelectToArray(s => s.Offset);

        return SKShader.CreateLinearGradient(begin, end, colors, stops, brush.TileMode);
    }

    /// <summary>
    /// Converts a <see cref="Geometry"/> to a list of <see cref="SKPoint"/> points (closed).
    /// </summary>
    /// <param name="geometry">The geometry.</param>
    /// <returns>The points.</returns>
    public static IReadOnlyArray<SKPoint> ToSkPointsClosed(this Geometry geometry)
        => geometry switch {
            Ellipse ellipse => ellipse.Points.ToSkPoints(),
            Rectangle rect => rect.Points.ToSkPoints(),
            Polyline line => line.Points.ToSkPoints(),
            Polygon polygon => polygon.Points.ToSkPoints(),
            RectangleUnion union => union.Points.ToSkPoints(),
            _ => ReadOnlyArray<SKPoint>.Empty
        };

    /// <summary>
    /// Converts a <see cref="TextFormat"/> to an <see cref="SKTypeface"/>.
    /// </summary>
    /// <param name="f">The text format.</param>
    /// <returns>The Skia typeface.</returns>
    public static SKTypeface ToSKTypeface(this TextFormat f)
        => SkiaFontManager.GetTypeface(f.FontFamily, f.Weight.ToSKFontWeight(), f.IsItalic);
}
