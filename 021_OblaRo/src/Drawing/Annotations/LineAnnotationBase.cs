/*
 * Shared base for stroked annotations whose shape type is TLine, with the style fixed to
 * StrokedStyle.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public abstract class LineAnnotationBase<TSelf, TLine> : Annotation<TSelf, StrokedStyle, TLine>
        where TSelf : LineAnnotationBase<TSelf, TLine>, new() 
        where TLine : Shape, new()
    {
        protected LineAnnotationBase()
        {
        }

        /// <summary>
        /// Head and tail are packed, head first, into a two-point read-only array and passed on as
        /// a point list.
        /// </summary>
        protected LineAnnotationBase(Point head, Point tail) : base(new[] {head, tail}.ToReadOnly())
        {
        }

        protected LineAnnotationBase(IReadOnlyArray<Point> points) : base(points)
        {
        }
        
        protected LineAnnotationBase(Shape shape) : base(shape)
        {
        }
        
        protected LineAnnotationBase(Line line) : base(line)
        {
        }
    }
}
