namespace OblaRo.Win32.Constants;

/// <summary>
///   The SHGetFileInfo flags the file browser asks with.
/// </summary>
[Flags]
public enum AttributeFlags : uint
{
	PIDL = 0x0008,
	ICON = 0x0100,
	DISPLAYNAME = 0x0200,
	TYPENAME = 0x0400,
}
