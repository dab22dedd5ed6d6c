using System;
using System.Runtime.InteropServices;

namespace OblaRo.Win32;

/// <summary>
///   The gdi32.dll functions the WPF parts call.
/// </summary>
public static class Gdi32
{
	[DllImport("gdi32.dll", SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool DeleteObject(IntPtr hObject);
}
