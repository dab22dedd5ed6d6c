/*
 * A sealed rectangular annotation with a filled style, built empty, from an existing shape or from
 * an extent.
 */
#nullable disable
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public sealed class RectangleAnnotation : RectangleAnnotationBase<RectangleAnnotation, FilledStyle>
    {
        public RectangleAnnotation()
        {
        }

        public RectangleAnnotation(Shape shape) : base(shape)
        {
        }

        public RectangleAnnotation(Extent rectangle) : base(rectangle)
        {
        }
    }
}
