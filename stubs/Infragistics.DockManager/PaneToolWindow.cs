// Stand-in for Infragistics' WPF dock manager (not served here): the floating window content that
// holds one root split pane of the dock manager.
using System.Windows;
using System.Windows.Data;
using Infragistics.Windows.Controls;

namespace Infragistics.Windows.DockManager;

public class PaneToolWindow : ToolWindow
{
	internal PaneToolWindow(SplitPane pane, XamDockManager dockManager)
	{
		Pane = pane;
		DockManager = dockManager;
		SetBinding(DataContextProperty, new Binding(nameof(DataContext)) { Source = dockManager });
	}

	/// <summary>The floating root split pane shown in this window.</summary>
	public SplitPane Pane { get; }

	internal XamDockManager DockManager { get; }
}
