/*
 * A rectangular annotation with a filled style, built empty, from an extent or from an existing
 * shape.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class HighlightAnnotation : RectangleAnnotationBase<HighlightAnnotation, FilledStyle>
    {
        public HighlightAnnotation()
        {
        }

        public HighlightAnnotation(Extent extent) : base(extent)
        {
        }

        public HighlightAnnotation(Shapes.Shape shape) : base(shape)
        {
        }
    }
}
