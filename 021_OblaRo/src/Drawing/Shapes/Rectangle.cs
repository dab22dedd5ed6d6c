/*
 * Rectangle shape whose constructors all forward to RectangleBase<Rectangle>, accepting
 * coordinates, an Extent, a Size placed at Point.Origin, or a point with a size.
 */
namespace OblaRo.Drawing.Shapes;

public class Rectangle : RectangleBase<Rectangle>
{
    public Rectangle()
    {
    }

    public Rectangle(float x, float y, float width, float height)
        : base(x, y, width, height)
    {
    }

    public Rectangle(Extent bounds)
        : this(bounds.X, bounds.Y, bounds.Width, bounds.Height)
    {
    }

    public Rectangle(Size s)
        : base(Point.Origin, s)
    {
    }

    public Rectangle(Point p, Size s)
        : base(p, s)
    {
    }
}
