namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 SHFILEINFOA in its native layout. A file's icon, attributes and names (SHGetFileInfo), the
/// names in narrow characters.
/// </summary>
internal unsafe struct SHFILEINFOA
{
	public IntPtr hIcon;
	public int iIcon;
	public uint dwAttributes;
	public fixed byte szDisplayName[260];
	public fixed byte szTypeName[80];
}
