// Stand-in for Infragistics' WPF dock manager (not served here): raised before a pane's options menu
// opens; handlers may change its items.
using System.Windows;
using System.Windows.Controls;

namespace Infragistics.Windows.DockManager.Events;

public class PaneOptionsMenuOpeningEventArgs : RoutedEventArgs
{
	public PaneOptionsMenuOpeningEventArgs(ItemCollection items) => Items = items;

	public ItemCollection Items { get; }
}
