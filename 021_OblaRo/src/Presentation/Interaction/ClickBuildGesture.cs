using System.Collections.Immutable;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A shape built one vertex per click; between clicks the preview runs on to the pointer. A
/// closed build makes a polygon, an open one a polyline.
/// </summary>
internal sealed class ClickBuildGesture
{
    private readonly List<Point> _vertices = [];
    private Point? _cursor;

    public bool Closed { get; init; }

    public IReadOnlyList<Point> Vertices => _vertices;

    /// <summary>The last placed vertex, or null before the first click.</summary>
    public Point? LastVertex => _vertices.Count == 0 ? null : _vertices[^1];

    /// <summary>
    /// Places a vertex; a click on the last vertex adds none. The pointer segment starts again from
    /// the new vertex.
    /// </summary>
    public void AddVertex(Point point)
    {
        if (_vertices.Count == 0 || _vertices[^1] != point) _vertices.Add(point);
        _cursor = null;
    }

    /// <summary>Moves the free end of the preview to the pointer.</summary>
    public void SetCursor(Point point) => _cursor = point;

    /// <summary>The placed vertices and, once the pointer has moved, the pointer.</summary>
    public Geometry PreviewShape() => Build(_cursor is { } cursor ? [.. _vertices, cursor] : [.. _vertices]);

    /// <summary>The placed vertices only.</summary>
    public Geometry FinalShape() => Build([.. _vertices]);

    private Geometry Build(ImmutableArray<Point> points) =>
        Closed ? new Geometry.Polygon(points) : new Geometry.Polyline(points);
}
