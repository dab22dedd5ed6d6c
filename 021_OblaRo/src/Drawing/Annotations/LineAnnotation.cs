/*
 * A sealed, stroked line annotation whose shape is a Line, built empty, from head and tail points,
 * from any shape or from a Line.
 */
#nullable disable
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public sealed class LineAnnotation : LineAnnotationBase<LineAnnotation, Line>
    {
        public LineAnnotation()
        {
        }

        public LineAnnotation(Point head, Point tail) : base(head, tail)
        {
        }

        public LineAnnotation(Shape shape) : base(shape)
        {
        }

        public LineAnnotation(Line line) : base(line)
        {
        }
    }
}
