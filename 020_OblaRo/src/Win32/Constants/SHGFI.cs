namespace OblaRo.Win32.Constants;

/// <summary>
///   The flags parameter of SHGetFileInfo.
/// </summary>
[Flags]
public enum SHGFI : uint
{
	PIDL = 0x0008,
	ICON = 0x0100,
	DISPLAYNAME = 0x0200,
	TYPENAME = 0x0400,
}
