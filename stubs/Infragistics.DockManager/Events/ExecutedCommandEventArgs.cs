// Stand-in for Infragistics' WPF controls (not served here): raised after a pane command ran.
using System.Windows;
using System.Windows.Input;

namespace Infragistics.Windows.Controls.Events;

public class ExecutedCommandEventArgs : RoutedEventArgs
{
	public ExecutedCommandEventArgs(RoutedCommand command) => Command = command;

	public RoutedCommand Command { get; }
}
