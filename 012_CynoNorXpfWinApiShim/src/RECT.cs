namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 RECT in its native layout. A rectangle by its edges, in pixels; right and bottom lie just
/// outside it.
/// </summary>
internal struct RECT
{
	public int left;
	public int top;
	public int right;
	public int bottom;
}
