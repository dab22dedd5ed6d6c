// Stand-in for Infragistics' WPF controls (not served here): raised before a pane command runs.
using System.Windows;
using System.Windows.Input;

namespace Infragistics.Windows.Controls.Events;

public class ExecutingCommandEventArgs : RoutedEventArgs
{
	public ExecutingCommandEventArgs(RoutedCommand command) => Command = command;

	public RoutedCommand Command { get; }

	/// <summary>Set by a handler to keep the command from running.</summary>
	public bool Cancel { get; set; }
}
