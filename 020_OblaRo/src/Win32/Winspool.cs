using System.Runtime.InteropServices;

namespace OblaRo.Win32;

/// <summary>
///   The winspool.drv functions the print dialogs call.
/// </summary>
public static class Winspool
{
	/// <summary>How DocumentProperties treats its DEVMODE buffers.</summary>
	[Flags]
	public enum fMode : uint
	{
		DM_OUT_BUFFER = 2,
		DM_PROMPT = 4,
		DM_IN_BUFFER = 8,
	}

	[DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern int DocumentProperties(nint hWnd, nint hPrinter, string pDeviceName, nint pDevModeOutput, nint pDevModeInput, fMode fMode);
}
