// Stand-in for Infragistics' WPF dock manager (not served here): raised before panes are dragged
// out of their place.
using System.Collections.ObjectModel;
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class PaneDragStartingEventArgs : RoutedEventArgs
{
	public PaneDragStartingEventArgs(IList<ContentPane> panes) => Panes = new ReadOnlyCollection<ContentPane>(panes);

	public ReadOnlyCollection<ContentPane> Panes { get; }

	/// <summary>Set by a handler to keep the panes where they are.</summary>
	public bool Cancel { get; set; }
}
