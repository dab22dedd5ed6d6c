/*
 * A rectangular annotation with a filled style, built empty, from an extent or from an existing
 * shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class FocusAnnotation : RectangleAnnotationBase<FocusAnnotation, FilledStyle>
    {
        public FocusAnnotation()
        {
        }
        
        public FocusAnnotation(Extent extent) : base(extent)
        {
        }

        public FocusAnnotation(Shapes.Shape shape) : base(shape)
        {
        }
    }
}
