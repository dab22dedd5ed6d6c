namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 WINDOWINFO in its native layout. A window's frame and client rectangles, styles and border
/// widths (GetWindowInfo).
/// </summary>
internal struct WINDOWINFO
{
	public uint cbSize;
	public RECT rcWindow;
	public RECT rcClient;
	public uint dwStyle;
	public uint dwExStyle;
	public uint dwWindowStatus;
	public uint cxWindowBorders;
	public uint cyWindowBorders;
	public ushort atomWindowType;
	public ushort wCreatorVersion;
}
