// Stand-in for Infragistics' WPF dock manager (not served here): raised after dragged panes were dropped.
using System.Collections.ObjectModel;
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class PaneDragEndedEventArgs : RoutedEventArgs
{
	public PaneDragEndedEventArgs(IList<ContentPane> panes) => Panes = new ReadOnlyCollection<ContentPane>(panes);

	public ReadOnlyCollection<ContentPane> Panes { get; }
}
