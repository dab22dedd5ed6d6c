/*
 * Works out the shape that results from dragging an editing handle, and adds axis snapping,
 * insertion and removal of vertices for polygons and polylines. EditGeometry picks the operation
 * from the drag kind: moves translate the whole shape, vertex drags shift one point, and corner or
 * edge drags go through ResizeBounds, with an optional aspect lock for corners. Rectangular shapes
 * are rebuilt directly from the new bounds, while other shapes are scaled so that their old bounds
 * map onto the new ones. Group drags build one surface-space transform and apply it to each member
 * by passing through surface space and back. Bad indices and shape types that an operation does
 * not support give back the input geometry.
 */
using System;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

internal static class GeometryEditor
{
    /// <summary>
    /// Rotate and unknown kinds return the input untouched. Only corner drags receive the aspect;
    /// edge drags always pass null.
    /// </summary>
    public static Geometry EditGeometry(
        Geometry original,
        IndicatorDragKind kind,
        int handleIndex,
        Vector localDelta,
        float? cornerAspect = null) => kind switch
    {
        IndicatorDragKind.Move or IndicatorDragKind.Body => Move(original, localDelta),
        IndicatorDragKind.Vertex => MoveVertex(original, handleIndex, localDelta),
        IndicatorDragKind.Corner => ResizeGeometry(original, IndicatorDragKind.Corner, handleIndex, localDelta, cornerAspect),
        IndicatorDragKind.Edge => ResizeGeometry(original, IndicatorDragKind.Edge, handleIndex, localDelta, null),
        IndicatorDragKind.Rotate => original,
        _ => original
    };

    public static Geometry ResizeGeometry(
        Geometry geometry,
        IndicatorDragKind kind,
        int handleIndex,
        Vector delta,
        float? aspect = null)
    {
        // Rectangular shapes get their new bounds directly rather than a scale, so a rectangle's
        // corner radius is carried over unchanged.
        if (geometry is Geometry.Rectangular r)
        {
            var bounds = ResizedBounds(r.Bounds, kind, handleIndex, delta, aspect);
            return RebuildRect(r, bounds);
        }

        var b = geometry.Bounds;
        // A zero width or height would make the scale below divide by zero, so such a shape cannot
        // be resized and comes back as it was.
        if (b.Width <= 0f || b.Height <= 0f)
        {
            return geometry;
        }

        var target = ResizedBounds(b, kind, handleIndex, delta, aspect);
        var sx = target.Width / b.Width;
        var sy = target.Height / b.Height;
        // Maps the old bounds onto the target. For example, bounds from x 10 to 30 and a target
        // from 10 to 50 give sx 2 and a translation of 10 - 10*2 = -10, so x 10 stays at 10 and x
        // 30 lands on 50.
        var m = new ScaleTranslateMatrix(new Vector(sx, sy), new Vector(target.Left - b.Left * sx, target.Top - b.Top * sy)).ToMatrix();

        return geometry.Transform(m);
    }

    private static Extent ResizedBounds(Extent bounds, IndicatorDragKind kind, int handleIndex, Vector delta, float? aspect)
    {
        // The aspect lock is applied after the plain resize, so it corrects the extent the raw
        // drag produced.
        var resized = ResizeBounds(bounds, kind, handleIndex, delta);

        return kind switch
        {
            IndicatorDragKind.Corner when aspect is { } a => ConstrainCorner(resized, handleIndex, a),
            _ => resized
        };
    }

    private static Extent ConstrainCorner(Extent resized, int corner, float aspect)
    {
        // With corners numbered clockwise from TopLeft, (corner + 2) % 4 is the opposite corner.
        // Dragging TopRight (1) keeps BottomLeft (3) fixed.
        var anchor = CornerOf(resized, (corner + 2) % 4);
        var current = CornerOf(resized, corner);

        return ConstrainAspect(anchor, current, aspect);
    }

    /// <summary>
    /// Any index other than 0 to 2 falls through to BottomLeft.
    /// </summary>
    private static Point CornerOf(Extent b, int corner) => corner switch
    {
        0 => b.TopLeft,
        1 => b.TopRight,
        2 => b.BottomRight,
        _ => b.BottomLeft
    };

    /// <summary>
    /// Treats aspect as width over height. It grows whichever side is too short and never shrinks a
    /// side.
    /// </summary>
    public static Extent ConstrainAspect(Point anchor, Point current, float aspect)
    {
        // A non-positive ratio cannot be divided by, so the two points are bounded as they are.
        if (aspect <= 0f)
        {
            return Extent.GetBounds([anchor, current]);
        }

        float dx = current.X - anchor.X;
        float dy = current.Y - anchor.Y;
        float absX = dx < 0f ? -dx : dx;
        float absY = dy < 0f ? -dy : dy;
        // Example: anchor (0,0), current (10,2), aspect 2. Since 10 is not less than 2*2, absY
        // becomes 10/2 = 5, and the result spans (0,0) to (10,5).
        if (absX < absY * aspect)
        {
            absX = absY * aspect;
        }
        else
        {
            absY = absX / aspect;
        }

        // Keeping the signs of dx and dy leaves the constrained point on the same side of the
        // anchor as the pointer.
        var constrained = new Point(anchor.X + (dx < 0f ? -absX : absX), anchor.Y + (dy < 0f ? -absY : absY));

        return Extent.GetBounds([anchor, constrained]);
    }

    public static Geometry Move(Geometry geometry, Vector delta)
    {
        var m = new ScaleTranslateMatrix(new Vector(1f), delta).ToMatrix();

        return geometry.Transform(m);
    }

    // Drag-release snap: moves a vertex along one axis so it lines up exactly
    // horizontally or vertically with the nearest of its neighbouring vertices,
    // keeping its own position along the other axis.
    public static Geometry SnapVertexToAxes(Geometry geometry, int index)
    {
        var points = geometry.Points;
        // With fewer than two points there is no neighbour to line up with.
        if (index < 0 || index >= points.Length || points.Length < 2)
        {
            return geometry;
        }

        var vertex = points[index];
        var closed = geometry is Geometry.Polygon;
        var best = vertex;
        var bestDistance = float.MaxValue;

        // Squared distance is enough to compare candidates, so no square root is taken.
        void Consider(Point candidate)
        {
            float cx = candidate.X - vertex.X;
            float cy = candidate.Y - vertex.Y;
            float distance = cx * cx + cy * cy;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        // In a polygon, the first vertex's previous neighbour is the last vertex and the last
        // vertex's next neighbour is the first. At the ends of an open shape, -1 marks that there
        // is no neighbour.
        int previous = index > 0 ? index - 1 : (closed ? points.Length - 1 : -1);
        int next = index < points.Length - 1 ? index + 1 : (closed ? 0 : -1);

        ReadOnlySpan<int> neighbours = [previous, next];
        foreach (var neighbour in neighbours)
        {
            if (neighbour < 0 || neighbour == index)
            {
                continue;
            }

            var target = points[neighbour];
            // Each neighbour yields two candidates. For vertex (10,10) and neighbour (13,30),
            // (10,30) is 400 away in squared distance and (13,10) only 9, so the vertex moves to
            // (13,10) and lines up vertically with the neighbour.
            Consider(new Point(vertex.X, target.Y));
            Consider(new Point(target.X, vertex.Y));
        }

        // bestDistance still holds MaxValue only when no neighbour was considered.
        if (bestDistance != float.MaxValue)
        {
            return MoveVertex(geometry, index, new Vector(best.X - vertex.X, best.Y - vertex.Y));
        }

        return geometry;
    }

    public static Geometry MoveVertex(Geometry geometry, int index, Vector delta)
    {
        if (index < 0 || index >= geometry.Points.Length)
        {
            return geometry;
        }

        // A line keeps two independent endpoints: translate just the one vertex.
        if (geometry is Geometry.Line line)
        {
            var points = line.Points;
            var point = points[index];
            var moved = point.Translate(delta.X, delta.Y);

            // Index 0 sets Head; the other valid index sets Tail.
            return index == 0
                ? line with { Head = moved }
                : line with { Tail = moved };
        }

        var builder = geometry.Points.ToBuilder();
        builder[index] = builder[index].Translate(delta.X, delta.Y);
        // For other shape kinds the edited builder is discarded and the input is returned.
        return geometry switch
        {
            Geometry.Polygon _ => new Geometry.Polygon(builder.ToImmutable()),
            Geometry.Polyline _ => new Geometry.Polyline(builder.ToImmutable()),
            _ => geometry
        };
    }

    /// <summary>
    /// int.MaxValue makes CanRemoveVertex false for any shape that is not a polygon or polyline.
    /// </summary>
    public static int MinimumVertexCount(Geometry geometry) => geometry switch
    {
        Geometry.Polygon _ => 3,
        Geometry.Polyline _ => 2,
        _ => int.MaxValue
    };

    public static bool CanRemoveVertex(Geometry geometry)
        => geometry is Geometry.Polygonal p && p.Points.Length > MinimumVertexCount(p);

    public static bool CanInsertVertex(Geometry geometry, int index)
        => geometry is Geometry.Polygonal p
           && index >= 0
           && index < p.Points.Length
           && p.Points.Length >= 2;

    // A new vertex goes at the midpoint of the longer neighbouring side.
    public static Geometry InsertVertex(Geometry geometry, int index)
    {
        if (!CanInsertVertex(geometry, index))
        {
            return geometry;
        }

        var points = geometry.Points;
        var closed = geometry is Geometry.Polygon;
        var count = points.Length;
        int previous = index > 0 ? index - 1 : (closed ? count - 1 : -1);
        int next = index < count - 1 ? index + 1 : (closed ? 0 : -1);
        // Guards against a vertex being its own neighbour, so it is never paired with itself.
        if (previous == index)
        {
            previous = -1;
        }

        if (next == index)
        {
            next = -1;
        }

        if (previous < 0 && next < 0)
        {
            return geometry;
        }

        var anchor = points[index];
        float previousLength = previous >= 0 ? (anchor - points[previous]).Length : -1f;
        float nextLength = next >= 0 ? (anchor - points[next]).Length : -1f;
        // Ties go to the next side. A missing side has length -1, so the side that exists always
        // wins.
        bool useNext = nextLength >= previousLength;
        var opposite = points[useNext ? next : previous];
        var midpoint = new Point((anchor.X + opposite.X) / 2f, (anchor.Y + opposite.Y) / 2f);
        // Inserting at index + 1 puts the midpoint between the anchor and the next vertex, and
        // inserting at index puts it between the previous vertex and the anchor. In a polygon, an
        // insert at 0 sits on the closing side from the last vertex.
        int insertIndex = useNext ? index + 1 : index;

        var builder = points.ToBuilder();
        builder.Insert(insertIndex, midpoint);

        return RebuildPolygonal(geometry, builder.ToImmutable());
    }

    public static Geometry RemoveVertex(Geometry geometry, int index)
    {
        if (!CanRemoveVertex(geometry) || index < 0 || index >= geometry.Points.Length)
        {
            return geometry;
        }

        return RebuildPolygonal(geometry, geometry.Points.RemoveAt(index));
    }

    private static Geometry RebuildPolygonal(Geometry original, System.Collections.Immutable.ImmutableArray<Point> points) =>
        original switch
        {
            Geometry.Polygon _ => new Geometry.Polygon(points),
            Geometry.Polyline _ => new Geometry.Polyline(points),
            _ => original
        };

    public static Geometry ResizeRect(Geometry geometry, int corner, Vector delta)
    {
        if (geometry is not Geometry.Rectangular r)
        {
            return geometry;
        }

        // Unlike ResizeGeometry, this and StretchRect apply no aspect lock.
        return RebuildRect(r, ResizeBounds(r.Bounds, IndicatorDragKind.Corner, corner, delta));
    }

    public static Geometry StretchRect(Geometry geometry, int edge, Vector delta)
    {
        if (geometry is not Geometry.Rectangular r)
        {
            return geometry;
        }

        return RebuildRect(r, ResizeBounds(r.Bounds, IndicatorDragKind.Edge, edge, delta));
    }

    public static Extent ResizeBounds(Extent b, IndicatorDragKind kind, int handleIndex, Vector delta)
    {
        var left = b.Left;
        var top = b.Top;
        var right = b.Right;
        var bottom = b.Bottom;

        // Corners are numbered clockwise from TopLeft and edges clockwise from Top. Any kind other
        // than Corner is handled as an edge, and an unknown index leaves the sides where they
        // were.
        if (kind == IndicatorDragKind.Corner)
        {
            switch (handleIndex)
            {
                case 0: left += delta.X; top += delta.Y; break; // TopLeft: edges Left+Top
                case 1: right += delta.X; top += delta.Y; break; // TopRight: edges Right+Top
                case 2: right += delta.X; bottom += delta.Y; break; // BottomRight: edges Right+Bottom
                case 3: left += delta.X; bottom += delta.Y; break; // BottomLeft: edges Left+Bottom
            }
        }
        else
        {
            switch (handleIndex)
            {
                case 0: top += delta.Y; break;    // Top edge
                case 1: right += delta.X; break;  // Right edge
                case 2: bottom += delta.Y; break; // Bottom edge
                case 3: left += delta.X; break;   // Left edge
            }
        }

        return NormalizedExtent(left, top, right, bottom);
    }

    // The move/resize transform applied in surface space to an in-progress group drag.
    public static ScaleTranslateMatrix GroupSurfaceTransform(
        Extent originalSurfaceBounds,
        IndicatorDragKind kind,
        int handleIndex,
        Vector accumulatedSurfaceDelta,
        float? cornerAspect = null)
    {
        // Only Move is a pure translation here; every other kind goes through the resize path.
        if (kind == IndicatorDragKind.Move)
        {
            return new ScaleTranslateMatrix(new Vector(1f), accumulatedSurfaceDelta);
        }

        var original = originalSurfaceBounds;
        var target = ResizedBounds(original, kind, handleIndex, accumulatedSurfaceDelta, cornerAspect);
        // A zero-sized original keeps a scale of 1 on that axis instead of dividing by zero.
        var sx = original.Width > 0f ? target.Width / original.Width : 1f;
        var sy = original.Height > 0f ? target.Height / original.Height : 1f;
        var translation = new Vector(target.Left - original.Left * sx, target.Top - original.Top * sy);

        return new ScaleTranslateMatrix(new Vector(sx, sy), translation);
    }

    // Conjugates a surface-space transform into a member's local space.
    public static Geometry ApplyGroupTransform(
        Geometry localGeometry,
        Matrix localToSurface,
        ITransform surfaceTransform,
        Matrix surfaceToLocal) =>
        localGeometry
            .Transform(localToSurface)
            .Transform(surfaceTransform)
            .Transform(surfaceToLocal);

    /// <summary>
    /// Enforces a minimum size of one unit without swapping sides. For example, left 50 and right
    /// 40 give right 51, so dragging past the opposite side collapses the extent instead of
    /// mirroring it.
    /// </summary>
    private static Extent NormalizedExtent(float left, float top, float right, float bottom)
    {
        if (right - left < 1f)
        {
            right = left + 1f;
        }

        if (bottom - top < 1f)
        {
            bottom = top + 1f;
        }

        return new Extent(new Point(left, top), new Point(right, bottom));
    }

    /// <summary>
    /// Rectangles keep their corner radius, and Path and TextBoundary keep their other members. Any
    /// other rectangular type becomes a plain Rectangle.
    /// </summary>
    private static Geometry RebuildRect(Geometry.Rectangular rect, Extent bounds) =>
        rect switch
        {
            Geometry.Rectangle r => new Geometry.Rectangle(bounds, r.CornerRadius),
            Geometry.Ellipse _ => new Geometry.Ellipse(bounds),
            Geometry.Path p => p with { Bounds = bounds },
            Geometry.TextBoundary t => t with { Bounds = bounds },
            _ => new Geometry.Rectangle(bounds)
        };
}
