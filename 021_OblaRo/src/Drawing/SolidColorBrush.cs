/*
 * Solid brush built from a Color, or from a hex string in AaRrGgBb order.
 */
namespace OblaRo.Drawing
{
    public class SolidColorBrush : ColorBrush<SolidColorBrush>
    {
        public SolidColorBrush() { }

        public SolidColorBrush(Color blendColor) : base(blendColor) { }

        public SolidColorBrush(string hexAaRrGgBb) : base(new Color(hexAaRrGgBb)) { }
    }
}
