namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 SHFILEINFOW in its native layout. A file's icon, attributes and names (SHGetFileInfoW),
/// the names in UTF-16.
/// </summary>
internal unsafe struct SHFILEINFOW
{
	public IntPtr hIcon;
	public int iIcon;
	public uint dwAttributes;
	public fixed char szDisplayName[260];
	public fixed char szTypeName[80];
}
