namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 SIZE in its native layout. A width and height.
/// </summary>
internal struct SIZE
{
	public int cx;
	public int cy;
}
