// Stand-in for Infragistics' WPF dock manager (not served here): where a root split pane of the
// dock manager's Panes goes. The stand-in keeps it current as the pane floats and docks again.
namespace Infragistics.Windows.DockManager;

public enum InitialPaneLocation
{
	DockedLeft,
	DockedTop,
	DockedRight,
	DockedBottom,
	DockableFloating,
	FloatingOnly
}
