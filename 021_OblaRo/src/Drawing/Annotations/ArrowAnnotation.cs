/*
 * Annotation that draws an Arrow as a line annotation; each constructor hands its arguments to
 * LineAnnotationBase and adds nothing else.
 */
using OblaRo.Drawing.Shapes;
using Arrow=OblaRo.Drawing.Shapes.Arrow;

namespace OblaRo.Drawing.Annotations;

public class ArrowAnnotation : LineAnnotationBase<ArrowAnnotation,Arrow>
{
    public ArrowAnnotation()
    {
    }

    public ArrowAnnotation(Point head, Point tail) : base(head, tail)
    {
    }

    public ArrowAnnotation(Shape shape) : base(shape)
    {
    }
    
    public ArrowAnnotation(Arrow arrow) : base(arrow)
    {
    }
}
