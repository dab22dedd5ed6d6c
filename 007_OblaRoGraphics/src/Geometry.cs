using System.Collections.Immutable;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;

namespace OblaRo.Graphics;

/// <summary>
/// The shape of a visual, in the visual's local units. Geometries are immutable and compare by value.
/// </summary>
public abstract record Geometry : ICanTransform<Geometry>
{
    /// <summary>
    /// Axis-aligned bounds of the shape; empty for shapes resolved later (content, layout bounds,
    /// connectors).
    /// </summary>
    public Extent Bounds => GetBounds();

    protected virtual Extent GetBounds() => default;

    /// <summary>
    /// The outline points of the shape, in drawing order.
    /// </summary>
    public virtual ImmutableArray<Point> Points => ImmutableArray<Point>.Empty;

    /// <summary>
    /// Returns the shape carried through <paramref name="transform"/>. Shapes without fixed
    /// coordinates are returned unchanged.
    /// </summary>
    public virtual Geometry Transform(ITransform transform) => this;

    /// <summary>No shape at all.</summary>
    public sealed record Empty : Geometry
    {
        public static Empty Instance { get; } = new();
    }

    /// <summary>The shape of the media content bound to the visual, resolved through its binding.</summary>
    public sealed record Content : Geometry;

    /// <summary>
    /// The visual's own laid-out bounds, with a corner radius given as a fraction of those bounds.
    /// </summary>
    public sealed record LayoutBounds(Size RelativeCornerRadius = default) : Geometry
    {
        public static LayoutBounds Instance { get; } = new();

        /// <summary>
        /// The rectangle these bounds stand for once layout has measured them.
        /// </summary>
        public Rectangle Resolve(Extent bounds) => new(bounds,
            RelativeCornerRadius.IsEmpty
                ? default
                : new Size(RelativeCornerRadius.Width * bounds.Width, RelativeCornerRadius.Height * bounds.Height));
    }

    /// <summary>A shape defined by its bounding box.</summary>
    public abstract record Rectangular(Extent Bounds) : Geometry
    {
        public new Extent Bounds { get; init; } = Bounds;

        protected override Extent GetBounds() => Bounds;

        public override ImmutableArray<Point> Points => [Bounds.TopLeft, Bounds.TopRight, Bounds.BottomRight, Bounds.BottomLeft];
    }

    public sealed record Rectangle(Extent Bounds, Size CornerRadius = default) : Rectangular(Bounds)
    {
        public Rectangle(Extent bounds, float cornerRadius) : this(bounds, new Size(cornerRadius, cornerRadius))
        {
        }

        public override Geometry Transform(ITransform transform) =>
            new Rectangle(Bounds.Transform(transform), CornerRadius.IsEmpty ? default : transform.Transform(CornerRadius));
    }

    public sealed record Ellipse(Extent Bounds) : Rectangular(Bounds)
    {
        private const int OutlineSegments = 32;

        /// <summary>
        /// The ellipse approximated by 32 points on its rim, clockwise from the right.
        /// </summary>
        public override ImmutableArray<Point> Points
        {
            get
            {
                var builder = ImmutableArray.CreateBuilder<Point>(OutlineSegments);
                var center = Bounds.Center;
                for (var i = 0; i < OutlineSegments; i++)
                {
                    var angle = 2f * MathF.PI * i / OutlineSegments;
                    builder.Add(new Point(center.X + Bounds.Width / 2f * MathF.Cos(angle), center.Y + Bounds.Height / 2f * MathF.Sin(angle)));
                }
                return builder.MoveToImmutable();
            }
        }

        public override Geometry Transform(ITransform transform) => new Ellipse(Bounds.Transform(transform));
    }

    /// <summary>A shape given by its points.</summary>
    public abstract record Polygonal(ImmutableArray<Point> Vertices) : Geometry
    {
        public override ImmutableArray<Point> Points => Vertices.IsDefault ? ImmutableArray<Point>.Empty : Vertices;

        protected override Extent GetBounds() => Points.IsEmpty ? default : Extent.GetBounds(Points);
    }

    /// <summary>A closed shape.</summary>
    public sealed record Polygon(ImmutableArray<Point> Vertices) : Polygonal(Vertices)
    {
        public override Geometry Transform(ITransform transform) => new Polygon(Points.Transform(transform));
    }

    /// <summary>An open path of segments.</summary>
    public sealed record Polyline(ImmutableArray<Point> Vertices) : Polygonal(Vertices)
    {
        public override Geometry Transform(ITransform transform) => new Polyline(Points.Transform(transform));
    }

    /// <summary>A shape running from a head point to a tail point.</summary>
    public abstract record Linear(Point Head, Point Tail) : Geometry
    {
        public override ImmutableArray<Point> Points => [Head, Tail];

        protected override Extent GetBounds() => Extent.GetBounds(Points);
    }

    public sealed record Line(Point Head, Point Tail) : Linear(Head, Tail)
    {
        public override Geometry Transform(ITransform transform) => new Line(transform.Transform(Head), transform.Transform(Tail));
    }

    /// <summary>
    /// A bridge between two visuals' outlines, resolved each frame from their layouts.
    /// </summary>
    public sealed record Connector(Id<Visual> Source, Id<Visual> Destination) : Geometry;

    /// <summary>
    /// Triangles over consecutive point triples, optionally with the axis a gradient flows along.
    /// </summary>
    public sealed record TriangleStrip(ImmutableArray<Point> Vertices, TriangleStrip.FlowAxis? Flow = null) : Geometry
    {
        public override ImmutableArray<Point> Points => Vertices.IsDefault ? ImmutableArray<Point>.Empty : Vertices;

        protected override Extent GetBounds() => Points.IsEmpty ? default : Extent.GetBounds(Points);

        public override Geometry Transform(ITransform transform) => new TriangleStrip(
            Points.Transform(transform),
            Flow is { } flow ? new FlowAxis(transform.Transform(flow.Begin), transform.Transform(flow.End)) : null);

        /// <summary>The line a gradient's vertical axis is mapped onto.</summary>
        public readonly record struct FlowAxis(Point Begin, Point End);
    }

    /// <summary>A run of text stretched over its bounds.</summary>
    public sealed record TextBoundary(string Text, TextFormat Format, Extent Bounds) : Rectangular(Bounds)
    {
        public override Geometry Transform(ITransform transform) => new TextBoundary(Text, Format.Transform(transform), Bounds.Transform(transform));
    }

    /// <summary>SVG path data stretched over its bounds.</summary>
    public sealed record Path(string Data, Extent Bounds) : Rectangular(Bounds)
    {
        public override Geometry Transform(ITransform transform) => this with { Bounds = Bounds.Transform(transform) };
    }

    /// <summary>
    /// Axis-aligned rows, such as the lines of a text highlight, drawn as one shape with rounded
    /// corners. Rows that touch vertically join into one run.
    /// </summary>
    public sealed record RectangleUnion(ImmutableArray<Extent> Rows, Size CornerRadius) : Geometry
    {
        public bool HasRows => !Rows.IsDefaultOrEmpty;

        protected override Extent GetBounds() => HasRows ? Extent.GetBounds(Rows) : default;

        /// <summary>The outlines of all runs, one after the other.</summary>
        public override ImmutableArray<Point> Points => [.. RunOutlines().SelectMany(o => o)];

        public RectangleUnion WithCornerRadius(Size cornerRadius) => this with { CornerRadius = cornerRadius };

        public override Geometry Transform(ITransform transform) => new RectangleUnion(
            HasRows ? [.. Rows.Select(r => r.Transform(transform))] : Rows,
            CornerRadius.IsEmpty ? default : transform.Transform(CornerRadius));

        /// <summary>
        /// One closed outline per run of touching rows: down the right edges, then back up the
        /// left edges. Rows are taken in order; a row that does not reach the previous one starts
        /// a new run.
        /// </summary>
        public IEnumerable<ImmutableArray<Point>> RunOutlines()
        {
            if (!HasRows)
                yield break;

            var start = 0;
            for (var i = 1; i <= Rows.Length; i++)
            {
                if (i < Rows.Length && Touches(Rows[i - 1], Rows[i]))
                    continue;
                yield return Outline(start, i);
                start = i;
            }
        }

        private static bool Touches(Extent upper, Extent lower) =>
            lower.Top <= upper.Bottom + 0.001f && lower.Left < upper.Right && lower.Right > upper.Left;

        private ImmutableArray<Point> Outline(int start, int end)
        {
            var points = ImmutableArray.CreateBuilder<Point>((end - start) * 4);
            for (var i = start; i < end; i++)
            {
                points.Add(Rows[i].TopRight);
                points.Add(Rows[i].BottomRight);
            }
            for (var i = end - 1; i >= start; i--)
            {
                points.Add(Rows[i].BottomLeft);
                points.Add(Rows[i].TopLeft);
            }
            return points.MoveToImmutable();
        }
    }
}
