namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 WTA_OPTIONS in its native layout. Which non-client theme parts to change and how
/// (SetWindowThemeAttribute).
/// </summary>
internal struct WTA_OPTIONS
{
	public uint dwFlags;
	public uint dwMask;
}
