// Stand-in for Infragistics' WPF dock manager (not served here). Unpinned (auto-hide) panes and
// their flyouts are not rebuilt, so no instance of this splitter is ever shown; the type is there
// for the callers that restyle it.
namespace Infragistics.Windows.DockManager;

public class UnpinnedTabFlyoutSplitter : PaneSplitter
{
	protected override void Resize(double horizontalChange, double verticalChange)
	{
	}
}
