// Stand-in for Infragistics' WPF dock manager (not served here): panels that lay panes out without
// becoming their logical parent, so each pane keeps its dock manager, split pane or tab group as parent.
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager;

internal sealed class VisualOnlyGrid : Grid
{
	protected override UIElementCollection CreateUIElementCollection(FrameworkElement logicalParent) =>
		new(this, null);
}
