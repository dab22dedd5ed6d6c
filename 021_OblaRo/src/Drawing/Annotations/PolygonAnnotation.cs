/*
 * A filled annotation whose shape is a Polygon, built empty, from a list of points, from any shape
 * or from a Polygon.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class PolygonAnnotation : Annotation<PolygonAnnotation, FilledStyle, Polygon>
    {
        public PolygonAnnotation()
        {
        }
        
        public PolygonAnnotation(IReadOnlyArray<Point> points) : base(points)
        {
        }

        public PolygonAnnotation(Shape shape) : base(shape)
        {
        }

        public PolygonAnnotation(Polygon shape) : base(shape)
        {
        }
    }
}
