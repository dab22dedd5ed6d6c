using OblaRo.Spatial;

namespace OblaRo.Presentation.Interaction;

/// <summary>
/// A free loop drawn from the press point through every pointer position of the drag.
/// </summary>
internal sealed class LassoGesture
{
    private readonly List<Point> _points;

    public LassoGesture(Point start) => _points = [start];

    public IReadOnlyList<Point> Points => _points;

    /// <summary>
    /// A loop encloses an area once it has three points spanning some width and some height.
    /// </summary>
    public bool HasArea
    {
        get
        {
            if (_points.Count < 3) return false;
            var bounds = Extent.GetBounds(_points);
            return bounds.Width > 0f && bounds.Height > 0f;
        }
    }

    /// <summary>
    /// A point equal to the last one adds nothing to the loop.
    /// </summary>
    public void Add(Point point)
    {
        if (_points[^1] != point) _points.Add(point);
    }
}
