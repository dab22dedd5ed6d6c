// Stand-in for Infragistics' WPF dock manager (not served here): the order GetPanes lists panes in.
namespace Infragistics.Windows.DockManager;

public enum PaneNavigationOrder
{
	/// <summary>Most recently activated first.</summary>
	ActivationOrder,

	/// <summary>Layout order: docked panes in the order of the Panes collection, depth first.</summary>
	VisibleOrder
}
