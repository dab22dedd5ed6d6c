// Stand-in for CynoNor XPF (not served here): the link from a WPF window to the Avalonia window XPF
// shows it in. Without XPF no WPF window is shown in an Avalonia window, so there is none to return.
using System.Windows;

namespace CynoNor.Xpf.WpfAbstractions;

public static class XpfWpfAbstraction
{
	public static Avalonia.Controls.Window? GetAvaloniaWindowForWindow(this Window window)
	{
		ArgumentNullException.ThrowIfNull(window);
		return null;
	}
}
