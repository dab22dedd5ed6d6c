/*
 * Open freeform shape whose constructors only forward points to FreeformShape<Polyline>.
 */
namespace OblaRo.Drawing.Shapes;

public class Polyline : FreeformShape<Polyline>
{
    public Polyline()
    {
    }

    public Polyline(Point point1, Point point2)
        : base(point1, point2)
    {
    }

    public Polyline(IReadOnlyArray<Point> points)
        : base(points)
    {
    }
}
