namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 TRACKMOUSEEVENT in its native layout. Which mouse events to report for a window, and after
/// how long a hover counts.
/// </summary>
internal struct TRACKMOUSEEVENT
{
	public uint cbSize;
	public uint dwFlags;
	public IntPtr hwndTrack;
	public uint dwHoverTime;
}
