// Stand-in for Infragistics' WPF dock manager (not served here): raised by LoadLayout for each
// content pane it had to create, so the application can put the pane's content in.
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class InitializePaneContentEventArgs : RoutedEventArgs
{
	public InitializePaneContentEventArgs(ContentPane newPane) => NewPane = newPane;

	public ContentPane NewPane { get; }
}
