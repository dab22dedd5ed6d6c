/*
 * Filled canvas drawing whose default layout is a PositionedLayout; the Layout property casts the
 * base layout to that type, so assigning any other layout type makes it throw.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class ScrollingTextContainer : CanvasDrawing<FilledStyle>
    {
        public ScrollingTextContainer(ICanvasContext ctx) : base(new FilledStyle(), ctx) { }

        protected override Layout CreateDefaultLayout()
        {
            return new PositionedLayout();
        }
        
        public new PositionedLayout Layout => (PositionedLayout) base.Layout;
    }
}
