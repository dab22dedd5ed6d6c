/*
 * Split layout whose cells stack vertically; CloneEmpty returns a fresh instance.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class SplitHorizontalLayout : SplitLayout
    {
        public SplitHorizontalLayout() : base(StackOrientation.Vertical)
        {
        }
        public override Layout CloneEmpty()           => new SplitHorizontalLayout();
    }
}
