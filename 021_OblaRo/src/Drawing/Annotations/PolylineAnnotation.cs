/*
 * A stroked annotation whose shape is a Polyline, built empty, from a list of points, from any
 * shape or from a Polyline.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class PolylineAnnotation : Annotation<PolylineAnnotation, StrokedStyle, Polyline>
    {
        public PolylineAnnotation()
        {
        }
        
        public PolylineAnnotation(IReadOnlyArray<Point> points) : base(points)
        {
        }

        public PolylineAnnotation(Shape shape) : base(shape)
        {
        }

        public PolylineAnnotation(Polyline line) : base(line)
        {
        }
    }
}
