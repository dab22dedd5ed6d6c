/*
 * Split layout whose cells stack horizontally; CloneEmpty returns a fresh instance.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class SplitVerticalLayout : SplitLayout
    {
        public SplitVerticalLayout() : base(StackOrientation.Horizontal)
        {
        }
        public override Layout CloneEmpty()           => new SplitVerticalLayout();
    }
}
