/*
 * A rectangular annotation with a filled style, built empty, from an extent or from an existing
 * shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class ObscureAnnotation : RectangleAnnotationBase<ObscureAnnotation, FilledStyle>
    {
        public ObscureAnnotation()
        {
        }

        public ObscureAnnotation(Extent extent) : base(extent)
        {
        }
        
        public ObscureAnnotation(Shapes.Shape shape) : base(shape)
        {
        }
    }
}
