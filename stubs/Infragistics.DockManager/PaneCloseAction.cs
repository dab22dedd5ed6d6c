// Stand-in for Infragistics' WPF dock manager (not served here): what closing a content pane does.
namespace Infragistics.Windows.DockManager;

public enum PaneCloseAction
{
	/// <summary>The pane stays in the layout, collapsed.</summary>
	HidePane,

	/// <summary>The pane is taken out of the layout.</summary>
	RemovePane
}
