namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 MARGINS in its native layout. The widths of a window frame's four sides
/// (DwmExtendFrameIntoClientArea).
/// </summary>
internal struct MARGINS
{
	public int cxLeftWidth;
	public int cxRightWidth;
	public int cyTopHeight;
	public int cyBottomHeight;
}
