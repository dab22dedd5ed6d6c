namespace OblaRo.Win32;

/// <summary>
///   The winuser.h values the dialogs compare against.
/// </summary>
public static class WinUser
{
	/// <summary>The dialog was closed with OK.</summary>
	public const int IDOK = 1;
}
