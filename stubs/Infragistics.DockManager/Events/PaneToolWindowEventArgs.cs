// Stand-in for Infragistics' WPF dock manager (not served here): raised for a floating tool window.
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class PaneToolWindowEventArgs : RoutedEventArgs
{
	public PaneToolWindowEventArgs(PaneToolWindow window) => Window = window;

	public PaneToolWindow Window { get; }
}
