/*
 * A rectangular annotation with a filled style, built empty, from an existing shape or from an
 * extent.
 */
namespace OblaRo.Drawing.Annotations
{
    public class InvertAnnotation : RectangleAnnotationBase<InvertAnnotation, FilledStyle>
    {
        public InvertAnnotation()
        {
        }
        
        public InvertAnnotation(Shapes.Shape shape) : base(shape)
        {
        }

        public InvertAnnotation(Spatial.Extent rectangle) : base(rectangle)
        {
        }
    }
}
