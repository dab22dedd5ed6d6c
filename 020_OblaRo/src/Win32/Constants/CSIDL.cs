namespace OblaRo.Win32.Constants;

/// <summary>
///   The shell's special folder ids the file browser looks up.
/// </summary>
public enum CSIDL
{
	DESKTOP = 0x0000,
	NETWORK = 0x0012,
}
