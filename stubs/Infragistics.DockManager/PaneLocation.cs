// Stand-in for Infragistics' WPF dock manager (not served here): where a pane currently is.
namespace Infragistics.Windows.DockManager;

public enum PaneLocation
{
	Unknown,
	DockedLeft,
	DockedTop,
	DockedRight,
	DockedBottom,
	Document,
	Floating,
	FloatingOnly,
	Unpinned
}
