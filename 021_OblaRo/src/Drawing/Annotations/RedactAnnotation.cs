/*
 * A rectangular annotation with a filled style, built empty, from an existing shape or from an
 * extent.
 */
namespace OblaRo.Drawing.Annotations
{
    public class RedactAnnotation : RectangleAnnotationBase<RedactAnnotation, FilledStyle>
    {
        public RedactAnnotation()
        {
        }

        public RedactAnnotation(Shapes.Shape shape) : base(shape)
        {
        }

        public RedactAnnotation(Spatial.Extent rectangle) : base(rectangle)
        {
        }
    }
}
