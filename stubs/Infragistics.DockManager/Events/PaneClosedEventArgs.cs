// Stand-in for Infragistics' WPF dock manager (not served here): raised after a content pane closed.
using System.Windows;

namespace Infragistics.Windows.DockManager.Events;

public class PaneClosedEventArgs : RoutedEventArgs
{
}
