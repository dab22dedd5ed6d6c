// Stand-in for Infragistics' WPF dock manager (not served here): raised before a content pane closes.
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class PaneClosingEventArgs : RoutedEventArgs
{
	/// <summary>Set by a handler to keep the pane open.</summary>
	public bool Cancel { get; set; }
}
