using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A stroke drawn through every pointer position of a drag.
/// </summary>
internal sealed class FreehandGesture
{
    private readonly List<Point> _points = [];

    public IReadOnlyList<Point> Points => _points;

    /// <summary>
    /// A point equal to the last one adds nothing to the stroke.
    /// </summary>
    public void Add(Point point)
    {
        if (_points.Count == 0 || _points[^1] != point) _points.Add(point);
    }

    /// <summary>
    /// The stroke so far, as an open line through its points.
    /// </summary>
    public Geometry Shape() => new Geometry.Polyline([.. _points]);
}
