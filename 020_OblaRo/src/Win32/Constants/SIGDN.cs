namespace OblaRo.Win32.Constants;

/// <summary>
///   The form of name SHGetNameFromIDList gives.
/// </summary>
public enum SIGDN : uint
{
	FILESYSPATH = 0x80058000,
}
