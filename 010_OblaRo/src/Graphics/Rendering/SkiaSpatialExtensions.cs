/*
 * Converts the library's spatial types into their SkiaSharp counterparts, plus one conversion from
 * a Skia rectangle back to an extent, so drawing code can hand geometry to Skia. Each method is an
 * independent, stateless conversion, and ToSKPath builds a polyline path from a point list.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using OblaRo.Collections;
using OblaRo.Extensions;
using static OblaRo.Graphics.Brush;
using static OblaRo.Graphics.Geometry;
using OblaRo.Spatial;

using SkiaSharp;

#endregion // Using Directives

namespace OblaRo.Graphics.Rendering;

public static class SkiaSpatialExtensions
{
    /// <summary>
    /// Only the first two rows are copied and the third row is fixed to 0, 0, 1, so the result is
    /// always an affine transform.
    /// </summary>
    public static SKMatrix ToSKMatrix(this IMatrix matrix)
        => new(matrix.M11, matrix.M12, matrix.M13,
               matrix.M21, matrix.M22, matrix.M23,
               0, 0, 1);

    /// <summary>
    /// SKRect takes four edges here, whereas ToOblaRoExtent below passes width and height to the
    /// Extent constructor.
    /// </summary>
    public static SKRect ToSKRect(this Extent extent)
        => new(extent.Left,
               extent.Top,
               extent.Right,
               extent.Bottom);

    public static Extent ToOblaRoExtent(this SKRect rect)
        => new(rect.Left, rect.Top, rect.Width, rect.Height);

    /// <summary>
    /// Each edge is converted to an integer on its own, so the width comes from converted edges
    /// rather than a converted width.
    /// </summary>
    public static SKRectI ToSKRectI(this Extent extent)
        => new(extent.Left.ToInt32(),
               extent.Top.ToInt32(),
               extent.Right.ToInt32(),
               extent.Bottom.ToInt32());

    public static SKPoint ToSKPoint(this Point point)
        => new(point.X, point.Y);

    public static IReadOnlyArray<SKPoint> ToSkPoints(this IReadOnlyList<Point> points)
        => points.SelectToReadOnly(p => new SKPoint(p.X, p.Y));

    /// <summary>
    /// An empty list yields an empty path, not null; with reverseWinding the path starts at the
    /// last point.
    /// </summary>
    public static SKPath ToSKPath(this IReadOnlyList<Point> points, bool close = false, bool reverseWinding = false)
    {
        var path = new SKPath();
        if (points.Count == 0)
            return path;

        if (reverseWinding)
            points = points.Reverse().ToReadOnly();

        // Example: (0,0), (10,0), (10,10) with close gives MoveTo(0,0), LineTo(10,0),
        // LineTo(10,10), then a closing segment back to (0,0).
        path.MoveTo(points[0].ToSKPoint());

        foreach (var p in points.Skip(1))
        {
            path.LineTo(p.X, p.Y);
        }

        if (close)
            path.Close();

        return path;
    }
}
