/*
 * Vertical stack layout whose CloneEmpty returns a fresh ScrollingLayout.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class ScrollingLayout : StackLayout
    {
        public ScrollingLayout() : base(StackOrientation.Vertical)
        {
        }
        
        public override Layout CloneEmpty()          => new ScrollingLayout();
    }
}
