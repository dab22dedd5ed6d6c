// Stand-in for CynoNor XPF (not served here): a WPF element that hosts an Avalonia control. Without
// XPF the Avalonia control can't be drawn inside WPF: the host keeps it and takes no room.
using System.Windows;

namespace Atlantis;

public class AvaloniaHost : FrameworkElement
{
	public Avalonia.Controls.Control? Content { get; set; }
}
