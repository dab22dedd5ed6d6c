/*
 * Answers which visuals of a rendered frame lie under a point, inside a rectangle or inside a
 * lasso polygon. Point queries map the point into the root's local space and then descend the
 * visual tree, re-mapping point and tolerance through each child's inverse local transform, so the
 * deepest matching child on the last-listed branch wins. Region queries instead walk the whole
 * tree in pre-order, move each visual's hit geometry into surface space and collect every match.
 * Both paths dispatch on the geometry kind to tests for rectangles, ellipses, segments and
 * polygons, and point tests also use the visual's style to decide whether the interior or only the
 * stroke band counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Interaction;

public static class FrameHitTester
{
    /// <summary>
    /// Shared tolerance: stroke radii below it never hit, segments shorter than it count as points,
    /// and it bounds the on-edge check in polygon containment.
    /// </summary>
    private const float Epsilon = 0.001f;

    /// <summary>
    /// Takes a point in the frame's own coordinates; the root's local transform is inverted so the
    /// recursive search starts in root-local space, and the tolerance goes through the same inverse
    /// so it stays in the point's units.
    /// </summary>
    public static Visual HitTest(
        this FrameResult frame,
        Point point,
        float tolerance = 0f,
        Func<Visual, bool>? predicate = null)
    {
        var root = frame.Root;
        var layout = frame.GetLayout(root.Id);
        var render = frame.GetRender(root.Id);

        var inverse = layout.LocalTransform.Invert();
        var p = point.Transform(inverse);
        var tol = inverse.Transform(tolerance);

        return HitTest(frame, p, root, layout, render, tol, predicate)!;
    }

    /// <summary>
    /// Collects interactive visuals whose geometry intersects an axis-aligned region.
    /// </summary>
    public static IReadOnlyList<Visual> HitTestRegion(
        this FrameResult frame,
        Extent region,
        Func<Visual, bool>? predicate = null)
        => CollectRegion(frame, geo => IntersectsRegion(geo, region), predicate);

    /// <summary>
    /// Collects interactive visuals whose geometry intersects a closed polygon (lasso).
    /// Fewer than three points yields an empty result.
    /// </summary>
    public static IReadOnlyList<Visual> HitTestRegion(
        this FrameResult frame,
        IReadOnlyList<Point> polygon,
        Func<Visual, bool>? predicate = null)
    {
        // A lasso needs an enclosed area; with fewer than three points nothing can lie inside it.
        if (polygon.Count < 3) return Array.Empty<Visual>();
        // The lasso's bounding box is a cheap reject: geometry whose bounds do not overlap it
        // skips the per-edge polygon test.
        var bounds = Extent.GetBounds(polygon);
        return CollectRegion(frame, geo => Intersects(bounds, geo.Bounds) && IntersectsPolygon(geo, polygon), predicate);
    }

    private static IReadOnlyList<Visual> CollectRegion(
        FrameResult frame,
        Func<Geometry, bool> intersects,
        Func<Visual, bool>? predicate)
    {
        var results = new List<Visual>();
        CollectInRegion(frame, frame.Root, intersects, predicate, results);
        return results;
    }

    /// <summary>
    /// Pre-order walk of the entire tree: parents are added before their descendants, and children
    /// are visited even when the parent is skipped or not interactive. Visuals with the
    /// LayoutBounds policy are never collected here, and unlike point hit testing neither style nor
    /// layout bounds are consulted; only the hit geometry matters.
    /// </summary>
    private static void CollectInRegion(
        FrameResult frame,
        Visual visual,
        Func<Geometry, bool> intersects,
        Func<Visual, bool>? predicate,
        List<Visual> results)
    {
        if (visual.IsInteractive && visual.HitPolicy != HitTestPolicy.LayoutBounds)
        {
            var layout = frame.GetLayout(visual.Id, out var hasLayout);
            var render = frame.GetRender(visual.Id, out var hasRender);
            if (hasLayout && hasRender && render.HitGeometry is not Geometry.Empty
                && (predicate is null || predicate(visual)))
            {
                // Hit geometry is in the visual's local space; SurfaceTransform brings it into the
                // space the region or lasso is compared in.
                var geo = render.HitGeometry.Transform(layout.SurfaceTransform);
                if (intersects(geo))
                {
                    results.Add(visual);
                }
            }
        }

        foreach (var child in visual.Children)
        {
            CollectInRegion(frame, child, intersects, predicate, results);
        }
    }

    /// <summary>
    /// Strict comparisons: extents that only share an edge or corner do not intersect. Example: x
    /// ranges 0..10 and 10..20 fail because 10 &gt; 10 is false.
    /// </summary>
    private static bool Intersects(Extent a, Extent b)
        => a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    /// <summary>
    /// Rectangle unions with rows test each row rectangle, otherwise their outline points as a
    /// polygon; unknown kinds fall back to their bounding box.
    /// </summary>
    private static bool IntersectsRegion(Geometry geometry, Extent region)
        => geometry switch
        {
            Geometry.Empty => false,
            Geometry.Rectangle r => Intersects(region, r.Bounds),
            Geometry.Ellipse e => EllipseIntersectsRect(e.Bounds, region),
            Geometry.Polygon p => PolyIntersectsRect(p.Points, region, closed: true),
            Geometry.Polyline p => PolyIntersectsRect(p.Points, region, closed: false),
            Geometry.Linear l => SegmentIntersectsRect(l.Head, l.Tail, region),
            Geometry.RectangleUnion union when union.HasRows =>
                union.Rows.Any(r => Intersects(region, r)),
            Geometry.RectangleUnion union => PolyIntersectsRect(union.Points, region, closed: true),
            _ => Intersects(region, geometry.Bounds),
        };

    private static bool PolyIntersectsRect(IReadOnlyList<Point> points, Extent region, bool closed)
    {
        if (points.Count == 0) return false;
        // A lone point has no edges, so it hits only if the region contains it.
        if (points.Count == 1) return region.Contains(points[0]);

        // Closed shapes add the edge from the last point back to the first.
        var segments = closed ? points.Count : points.Count - 1;
        for (int i = 0; i < segments; i++)
        {
            if (SegmentIntersectsRect(points[i], points[(i + 1) % points.Count], region))
                return true;
        }

        // No edge touches the region, so the only remaining overlap is the region lying wholly
        // inside the polygon; one corner then decides it, since the whole region is on the same
        // side of every edge.
        return closed && points.Count >= 3 && IsPointInPolygon(region.TopLeft, points);
    }

    /// <summary>
    /// Parametric clipping: the segment is a + t(b - a) for t in [0, 1], each rectangle side
    /// narrows the surviving [t0, t1] interval, and the segment touches the rectangle when the
    /// interval stays non-empty. Example: a (-5,5), b (5,5) against a 0..10 square: the left side
    /// raises t0 to 0.5, the right side cuts at 1.5 so t1 stays 1, the horizontal sides are
    /// parallel with q = 5, and 0.5 ≤ 1 is a hit.
    /// </summary>
    private static bool SegmentIntersectsRect(Point a, Point b, Extent r)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        double t0 = 0, t1 = 1;
        return ClipT(-dx, a.X - r.Left, ref t0, ref t1)
            && ClipT(dx, r.Right - a.X, ref t0, ref t1)
            && ClipT(-dy, a.Y - r.Top, ref t0, ref t1)
            && ClipT(dy, r.Bottom - a.Y, ref t0, ref t1)
            && t0 <= t1;
    }

    /// <summary>
    /// p is how fast the segment moves toward the outside of this side, q the start point's
    /// distance inside it. With p zero the segment runs parallel and survives only if it starts
    /// inside (q ≥ 0); negative p gives an entry parameter that may raise t0, positive p an exit
    /// that may lower t1, and an entry after the exit or exit before the entry rejects early.
    /// </summary>
    private static bool ClipT(double p, double q, ref double t0, ref double t1)
    {
        if (p == 0) return q >= 0;
        var t = q / p;
        if (p < 0)
        {
            if (t > t1) return false;
            if (t > t0) t0 = t;
        }
        else
        {
            if (t < t0) return false;
            if (t < t1) t1 = t;
        }
        return true;
    }

    /// <summary>
    /// Scales the region into the ellipse's unit-circle space around its centre, then clamps the
    /// origin into the scaled rectangle to get the rectangle point nearest the centre; they overlap
    /// when that point lies within radius 1. Example: ellipse 0..4 by 0..2 (centre (2,1), a 2, b 1)
    /// and region x 5..6, y 0..2 give x range 1.5..2 and y range -1..1, nearest point (1.5, 0), and
    /// 2.25 &gt; 1 means no overlap.
    /// </summary>
    private static bool EllipseIntersectsRect(Extent ellipse, Extent region)
    {
        var a = ellipse.Width / 2.0;
        var b = ellipse.Height / 2.0;
        // Zero or negative width or height has no area and would divide by zero below.
        if (a <= 0 || b <= 0) return false;

        var left = (region.Left - ellipse.Center.X) / a;
        var right = (region.Right - ellipse.Center.X) / a;
        var top = (region.Top - ellipse.Center.Y) / b;
        var bottom = (region.Bottom - ellipse.Center.Y) / b;

        var cx = Math.Clamp(0, left, right);
        var cy = Math.Clamp(0, top, bottom);
        return cx * cx + cy * cy <= 1.0;
    }

    /// <summary>
    /// Turns each geometry kind into a point list for the generic overlap test; ellipses become a
    /// 20-vertex inscribed polygon, so lasso results follow that outline rather than the exact
    /// curve.
    /// </summary>
    private static bool IntersectsPolygon(Geometry geometry, IReadOnlyList<Point> lasso)
        => geometry switch
        {
            Geometry.Empty => false,
            Geometry.Rectangle r => PolysOverlap(RectCorners(r.Bounds), closedShape: true, lasso),
            Geometry.Ellipse e => PolysOverlap(EllipsePolygon(e.Bounds), closedShape: true, lasso),
            Geometry.Polygon p => PolysOverlap(p.Points, closedShape: true, lasso),
            Geometry.Polyline p => PolysOverlap(p.Points, closedShape: false, lasso),
            Geometry.Linear l => PolysOverlap([l.Head, l.Tail], closedShape: false, lasso),
            Geometry.RectangleUnion union when union.HasRows =>
                union.Rows.Any(r => PolysOverlap(RectCorners(r), closedShape: true, lasso)),
            Geometry.RectangleUnion union => PolysOverlap(union.Points, closedShape: true, lasso),
            _ => PolysOverlap(RectCorners(geometry.Bounds), closedShape: true, lasso),
        };

    /// <summary>
    /// Overlap is reported by three checks: a shape vertex inside the lasso, a lasso vertex inside
    /// a closed shape (lasso enclosed by the shape), and any shape edge crossing any lasso edge.
    /// The lasso is always treated as closed, while open shapes omit their closing edge.
    /// </summary>
    private static bool PolysOverlap(
        IReadOnlyList<Point> shape,
        bool closedShape,
        IReadOnlyList<Point> lasso)
    {
        if (shape.Count == 0) return false;

        foreach (var p in shape)
        {
            if (IsPointInPolygon(p, lasso)) return true;
        }

        // Only a closed shape with area can enclose lasso points; polylines and lines skip this.
        if (closedShape && shape.Count >= 3)
        {
            foreach (var l in lasso)
            {
                if (IsPointInPolygon(l, shape)) return true;
            }
        }

        var segments = closedShape ? shape.Count : shape.Count - 1;
        for (int i = 0; i < segments; i++)
        {
            var a = shape[i];
            var b = shape[(i + 1) % shape.Count];
            for (int j = 0; j < lasso.Count; j++)
            {
                var c = lasso[j];
                var d = lasso[(j + 1) % lasso.Count];
                if (SegmentsIntersect(a, b, c, d)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Segments properly cross when each one's endpoints fall on strictly opposite sides of the
    /// other's line. The remaining checks cover collinear touching, where an endpoint lies on the
    /// other segment's line and within its coordinate box.
    /// </summary>
    private static bool SegmentsIntersect(Point p1, Point p2, Point p3, Point p4)
    {
        var d1 = Cross(p3, p4, p1);
        var d2 = Cross(p3, p4, p2);
        var d3 = Cross(p1, p2, p3);
        var d4 = Cross(p1, p2, p4);

        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0)))
            return true;
        if (d1 == 0 && OnSegment(p3, p4, p1)) return true;
        if (d2 == 0 && OnSegment(p3, p4, p2)) return true;
        if (d3 == 0 && OnSegment(p1, p2, p3)) return true;
        if (d4 == 0 && OnSegment(p1, p2, p4)) return true;
        return false;
    }

    /// <summary>
    /// Z component of (b - a) × (c - a): its sign tells which side of the line through a and b c
    /// lies on, zero means collinear.
    /// </summary>
    private static double Cross(Point a, Point b, Point c)
        => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// Only a bounding-box check; callers use it after establishing collinearity.
    /// </summary>
    private static bool OnSegment(Point a, Point b, Point p)
        => Math.Min(a.X, b.X) <= p.X && p.X <= Math.Max(a.X, b.X)
            && Math.Min(a.Y, b.Y) <= p.Y && p.Y <= Math.Max(a.Y, b.Y);

    /// <summary>
    /// Corners in order top-left, top-right, bottom-right, bottom-left, so consecutive points form
    /// the rectangle's edges.
    /// </summary>
    private static IReadOnlyList<Point> RectCorners(Extent b) =>
    [
        new Point(b.Left, b.Top),
        new Point(b.Right, b.Top),
        new Point(b.Right, b.Bottom),
        new Point(b.Left, b.Bottom),
    ];

    /// <summary>
    /// Samples 20 points evenly by angle on the ellipse; the vertices lie on the curve and the
    /// edges between them fall slightly inside it.
    /// </summary>
    private static IReadOnlyList<Point> EllipsePolygon(Extent bounds)
    {
        const int segments = 20;
        var cx = bounds.Center.X;
        var cy = bounds.Center.Y;
        var rx = bounds.Width / 2.0f;
        var ry = bounds.Height / 2.0f;

        var pts = new Point[segments];
        for (int i = 0; i < segments; i++)
        {
            var angle = (float)(2.0 * Math.PI * i / segments);
            pts[i] = new Point(
                cx + rx * MathF.Cos(angle),
                cy + ry * MathF.Sin(angle));
        }

        return pts;
    }

    /// <summary>
    /// The point is already in this visual's local space. A point outside the layout bounds prunes
    /// the whole subtree, so children are never found outside their parent's bounds.
    /// </summary>
    private static Visual? HitTest(
        this FrameResult frame,
        Point point,
        Visual visual,
        LayoutResult layout,
        RenderResult render,
        float tolerance = 0f,
        Func<Visual, bool>? predicate = null)
    {
        if (!visual.IsInteractive || !layout.IsValid || !render.IsValid) return null;

        var bounds = layout.LocalBounds;
        if (!bounds.Contains(point)) return null;

        // Stays null for visuals with empty hit geometry, which then only pass the search on to
        // their children.
        Visual? hit = null;
        // LayoutBounds policy treats the whole layout rectangle as hit, ignoring geometry and
        // style.
        if (visual.HitPolicy == HitTestPolicy.LayoutBounds)
        {
            if (predicate is null || predicate(visual)) hit = visual;
        }
        else if (render.HitGeometry is not Geometry.Empty)
        {
            // A geometry miss returns at once, so no child is searched; a failing predicate only
            // leaves the visual itself unselected and its children are still tried.
            if (!HitTest(render.HitGeometry, point, visual.Style, tolerance)) return null;
            if (predicate is null || predicate(visual)) hit = visual;
        }

        var inset = visual.ContentInset;
        // When the point lies in the inset margin between the bounds and the content area, only
        // chrome children are searched. Example: bounds 0..100 with inset 10 and point x = 5 skips
        // every non-chrome child.
        var childrenOutsideContentArea = inset > 0
            && !bounds.Inset(inset).Contains(point);

        // Children are tried from last to first and the first reporting a hit replaces the
        // parent's own hit, so the result is the deepest match on the last-listed branch.
        for (int i = visual.Children.Length - 1; i >= 0; i--)
        {
            var child = visual.Children[i];
            if (childrenOutsideContentArea && !child.IsChrome)
                continue;

            var childLayout = frame.GetLayout(child.Id);
            var childRender = frame.GetRender(child.Id);

            // Each level maps point and tolerance through the child's inverse local transform so
            // both stay in the child's units.
            var inverse = childLayout.LocalTransform.Invert();
            var childTol = inverse.Transform(tolerance);
            var p = point.Transform(inverse);

            var childHit = frame.HitTest(p, child, childLayout, childRender, childTol, predicate);
            if (childHit is not null)
            {
                hit = childHit;
                break;
            }
        }

        return hit;
    }

    public static bool HitTest(Geometry geometry, Point point, Style style, float tolerance = 0)
    {
        if (!style.HasFill && !style.HasStroke) return false;
        if (geometry is Geometry.Empty) return false;
        float strokeRadius = GetStrokeRadius(style, tolerance);
        return HitTest(geometry, point, style.HasFill, strokeRadius);
    }

    /// <summary>
    /// Half the stroke thickness plus tolerance, floored at zero; without a stroke only the
    /// tolerance remains. Example: thickness 4 and tolerance 1 give radius 3.
    /// </summary>
    private static float GetStrokeRadius(Style style, float tolerance)
    {
        if (!style.HasStroke) return Math.Max(0, tolerance);
        return Math.Max(0, (style.Stroke!.Thickness / 2) + tolerance);
    }

    private static bool HitTest(Geometry geometry, Point point, bool hasFill, float strokeRadius) => geometry switch
    {
        Geometry.Empty => false,
        Geometry.Rectangle rectangle =>
            HitTest(rectangle, point, hasFill, strokeRadius),
        Geometry.Ellipse ellipse =>
            HitTest(ellipse, point, hasFill, strokeRadius),
        Geometry.Linear line =>
            HitTest(line, point, strokeRadius),
        Geometry.Polyline polyline =>
            HitTest(polyline, point, strokeRadius),
        Geometry.Polygon polygon =>
            HitTest(polygon, point, hasFill, strokeRadius),
        Geometry.RectangleUnion union when union.HasRows =>
            union.Rows.Any(r => HitTest(r, point, hasFill, strokeRadius)),
        Geometry.RectangleUnion union =>
            HitTest(new Geometry.Polygon(union.Points), point, hasFill, strokeRadius),
        _ =>
            HitTest(geometry.Bounds, point, hasFill, strokeRadius)
    };

    /// <summary>
    /// Example: a 0..10 square with radius 2 gives outer -2..12 and inner 2..8; (5,5) hits only
    /// when filled, while (1,5) hits either way.
    /// </summary>
    private static bool HitTest(
        Extent bounds,
        Point point,
        bool hasFill,
        float strokeRadius)
    {
        var outerBounds = bounds.Inflate(strokeRadius);
        var insideOuter = outerBounds.Contains(point);

        if (hasFill)
        {
            // Filled primitive: stroke extends outward. Don't subtract an inner boundary
            // because the interior is already filled.
            return insideOuter;
        }
        else
        {
            // Stroke-only primitive: hit only in the ring band, not in the open interior.
            var innerBounds = bounds.Inset(strokeRadius);
            var insideInner = innerBounds.Contains(point);

            return insideOuter && !insideInner;
        }
    }

    private static bool HitTest(Geometry.Rectangle rectangle, Point point, bool hasFill, float strokeRadius)
        => HitTest(rectangle.Bounds, point, hasFill, strokeRadius);

    private static bool HitTest(
        Geometry.Ellipse ellipse,
        Point point,
        bool hasFill,
        float strokeRadius)
    {
        var outerBounds = ellipse.Bounds.Inflate(strokeRadius);
        var insideOuter = IsPointInEllipse(point, outerBounds);

        if (hasFill)
        {
            // Filled ellipse: stroke extends outward.
            return insideOuter;
        }
        else
        {
            // Stroke-only ellipse: hit in band between outer and inner boundaries.
            var innerBounds = ellipse.Bounds.Inset(strokeRadius);
            var insideInner = IsPointInEllipse(point, innerBounds);

            return insideOuter && !insideInner;
        }
    }

    private static bool HitTest(Geometry.Linear line, Point point, float strokeRadius)
    {
        // A line has no interior, so without an effective stroke radius it can never be hit.
        if (strokeRadius < Epsilon) return false;

        return IsPointInSquareCappedSegmentStroke(point, line.Head, line.Tail, strokeRadius);
    }

    private static bool HitTest(Geometry.Polyline polyline, Point point, float strokeRadius)
        => HitTestOpenSegments(point, polyline.Points, strokeRadius);

    private static bool HitTest(
        Geometry.Polygon polygon, Point point, bool hasFill, float strokeRadius)
    {
        // Fewer than three points enclose no area, so the shape is tested like an open polyline.
        if (polygon.Points.Length < 3)
            return HitTestOpenSegments(point, polygon.Points, strokeRadius);

        // Fill is checked first; unfilled shapes, or points outside a filled one, can still hit in
        // the edge band.
        if (hasFill && IsPointInPolygon(point, polygon.Points)) return true;

        return HitTestClosedSegments(point, polygon.Points, strokeRadius);
    }

    private static bool HitTestOpenSegments(Point p, IReadOnlyList<Point> points, float strokeRadius)
    {
        if (points.Count < 2 || strokeRadius < Epsilon) return false;

        for (int i = 0; i < points.Count - 1; i++)
        {
            if (IsPointInSquareCappedSegmentStroke(p, points[i], points[i + 1], strokeRadius))
                return true;
        }

        return false;
    }

    private static bool HitTestClosedSegments(Point p, IReadOnlyList<Point> points, float strokeRadius)
    {
        if (points.Count < 2 || strokeRadius < Epsilon) return false;

        for (int i = 0; i < points.Count; i++)
        {
            var a = points[i];
            // The modulo index adds the closing edge from the last point back to the first.
            var b = points[(i + 1) % points.Count];
            if (IsPointInSquareCappedSegmentStroke(p, a, b, strokeRadius)) return true;
        }

        return false;
    }

    private static bool IsPointInEllipse(Point p, Extent bounds)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return false;

        var a = bounds.Width / 2.0;
        var b = bounds.Height / 2.0;
        if (a <= 0 || b <= 0) return false;

        var dx = p.X - bounds.Center.X;
        var dy = p.Y - bounds.Center.Y;

        var x = dx / a;
        var y = dy / b;

        // Normalised ellipse equation (dx/a)² + (dy/b)² ≤ 1, boundary included.
        return (x * x) + (y * y) <= 1.0;
    }

    /// <summary>
    /// Points on an edge count as inside; the first loop settles that within a tolerance because
    /// the crossing count below is unreliable exactly on edges.
    /// </summary>
    private static bool IsPointInPolygon(Point p, IReadOnlyList<Point> polygon)
    {
        if (polygon.Count < 3) return false;

        for (int i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Count];
            if (IsPointOnSegment(p, a, b, Epsilon)) return true;
        }

        var inside = false;
        // Even-odd ray cast toward +x: each edge straddling p.Y is crossed at x, and each crossing
        // right of p flips the result, so areas a self-intersecting polygon covers twice count as
        // outside.
        for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
        {
            var pi = polygon[i];
            var pj = polygon[j];

            // The half-open comparison counts a vertex shared by two edges once, skips horizontal
            // edges, and keeps pj.Y different from pi.Y so the division below never has a zero
            // denominator.
            var intersects = (pi.Y > p.Y) != (pj.Y > p.Y);
            if (!intersects) continue;

            var x = ((pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y)) + pi.X;
            if (p.X < x)
                inside = !inside;
        }

        return inside;
    }

    /// <summary>
    /// The raw cross product equals |ab| times p's distance from the line, so the allowed distance
    /// is epsilon divided by the segment length; the dot product then keeps p's projection between
    /// a and b, within epsilon.
    /// </summary>
    private static bool IsPointOnSegment(Point p, Point a, Point b, float epsilon)
    {
        var ab = b - a;
        var ap = p - a;

        var cross = (ab.X * ap.Y) - (ab.Y * ap.X);
        if (Math.Abs(cross) > epsilon) return false;

        var dot = (ap.X * ab.X) + (ap.Y * ab.Y);
        if (dot < -epsilon) return false;

        var lenSq = (ab.X * ab.X) + (ab.Y * ab.Y);
        if (dot > lenSq + epsilon) return false;

        return true;
    }

    /// <summary>
    /// The stroke is an oriented rectangle around the segment, extended by the radius past both
    /// ends (square caps) and on each side; the point is projected onto the unit direction and its
    /// normal. Example: a (0,0), b (10,0), radius 2: (11,1) gives 11 ≤ 12 and 1 ≤ 2, a hit; (13,0)
    /// gives 13 &gt; 12, a miss.
    /// </summary>
    private static bool IsPointInSquareCappedSegmentStroke(Point p, Point a, Point b, float strokeRadius)
    {
        if (strokeRadius < Epsilon) return false;

        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var len = Math.Sqrt((dx * dx) + (dy * dy));
        if (len <= Epsilon)
        {
            // Degenerate segment → treat as point with strokeRadius as half-size of square.
            return Math.Abs(p.X - a.X) <= strokeRadius && Math.Abs(p.Y - a.Y) <= strokeRadius;
        }

        var ux = dx / len;
        var uy = dy / len;
        var nx = -uy;
        var ny = ux;

        var relX = p.X - a.X;
        var relY = p.Y - a.Y;

        var alongLinear = (relX * ux) + (relY * uy);
        var alongNormal = (relX * nx) + (relY * ny);

        return alongLinear >= -strokeRadius
            && alongLinear <= len + strokeRadius
            && Math.Abs(alongNormal) <= strokeRadius;
    }
}
