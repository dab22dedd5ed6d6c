using System.Runtime.InteropServices;

namespace OblaRo.Win32;

/// <summary>
///   The comctl32.dll functions the file browser calls.
/// </summary>
public static class Comctl32
{
	[DllImport("comctl32.dll")]
	public static extern nint ImageList_GetIcon(nint himl, int i, uint flags);
}
