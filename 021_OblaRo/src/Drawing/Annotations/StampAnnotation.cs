/*
 * A rectangular annotation with a filled style, built empty or from an Svg shape.
 */
namespace OblaRo.Drawing.Annotations
{
    public class StampAnnotation : RectangleAnnotationBase<StampAnnotation, FilledStyle>
    {
        public StampAnnotation()
        {
        }

        public StampAnnotation(Shapes.Svg shape) : base(shape)
        {
        }
    }
}
