/*
 * An annotation drawn as a polyline with a stroked style, built empty, from a list of points, from
 * any shape or from a Polyline.
 */
#nullable disable
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class FreehandAnnotation : LineAnnotationBase<FreehandAnnotation, Polyline>
    {
        public FreehandAnnotation()
        {
        }

        public FreehandAnnotation(IReadOnlyArray<Point> points) : base(points)
        {
        }

        public FreehandAnnotation(Shape shape) : base(shape)
        {
        }

        public FreehandAnnotation(Polyline shape) : base(shape)
        {
        }
    }
}
