namespace OblaRo.Win32.Constants;

/// <summary>
///   Which items IShellFolder.EnumObjects lists (SHCONTF).
/// </summary>
[Flags]
public enum ShContF
{
	FOLDERS = 0x0020,
	NONFOLDERS = 0x0040,
}
