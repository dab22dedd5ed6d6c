namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 POINT in its native layout. A point in pixels.
/// </summary>
internal struct POINT
{
	public int x;
	public int y;
}
