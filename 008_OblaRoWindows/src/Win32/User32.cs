/*
 * Declares the user32.dll functions the WPF parts call through platform invoke, with the
 * constants, enums and RECT layout they take. BOOL results are marshalled as C# bools, and the
 * functions marked SetLastError leave their error code for Marshal.GetLastWin32Error. Windows are
 * passed as raw handles, so callers obtain and own them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaRo.Win32;

/// <summary>
///   The user32.dll functions the WPF parts call.
/// </summary>
public static class User32
{
	/// <summary>
	/// Every import below resolves against this library name.
	/// </summary>
	private const string Dll = "user32.dll";

	/// <summary>
	/// The ShowWindow command that restores a minimised or maximised window.
	/// </summary>
	public const int SW_RESTORE = 9;
	/// <summary>
	/// Passed to AllowSetForegroundWindow to let any process set the foreground window.
	/// </summary>
	public const int ASFW_ANY = -1;

	public enum MapType : uint
	{
		MAPVK_VK_TO_VSC = 0,
		MAPVK_VSC_TO_VK = 1,
		MAPVK_VK_TO_CHAR = 2,
		MAPVK_VSC_TO_VK_EX = 3,
	}

	public enum MonitorOptions : uint
	{
		MONITOR_DEFAULTTONULL = 0,
		MONITOR_DEFAULTTOPRIMARY = 1,
		MONITOR_DEFAULTTONEAREST = 2,
	}

	/// <summary>
	/// Sequential layout keeps the fields in RECT order, left, top, right, bottom, so the native
	/// call fills them directly.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct Rect
	{
		public int left;
		public int top;
		public int right;
		public int bottom;

		public int Left => left;
		public int Top => top;
		public int Right => right;
		public int Bottom => bottom;
	}

	/// <summary>
	/// Win32 fills a 256-byte array, one state byte per virtual key.
	/// </summary>
	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetKeyboardState(byte[] lpKeyState);

	[DllImport(Dll)]
	public static extern uint MapVirtualKey(uint uCode, MapType uMapType);

	/// <summary>
	/// SizeParamIndex 4 takes the buffer length from cchBuff; the result counts the characters
	/// written, and a negative value marks a dead key.
	/// </summary>
	[DllImport(Dll)]
	public static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState,
		[Out, MarshalAs(UnmanagedType.LPWStr, SizeParamIndex = 4)] StringBuilder pwszBuff, int cchBuff, uint wFlags);

	/// <summary>
	/// SetLastError keeps the failure code so Marshal.GetLastWin32Error can read it after a false
	/// result.
	/// </summary>
	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool AllowSetForegroundWindow(int dwProcessId);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool IsIconic(IntPtr hWnd);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool IsZoomed(IntPtr hWnd);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool IsWindowVisible(IntPtr hWnd);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

	[DllImport(Dll)]
	public static extern IntPtr GetLastActivePopup(IntPtr hWnd);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SetForegroundWindow(IntPtr hWnd);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetWindowRect(IntPtr hWnd, ref Rect lpRect);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetClientRect(IntPtr hWnd, out Rect lpRect);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, [MarshalAs(UnmanagedType.Bool)] bool bRepaint);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool EnableWindow(IntPtr hWnd, [MarshalAs(UnmanagedType.Bool)] bool bEnable);

	[DllImport(Dll)]
	public static extern int GetSystemMetrics(int nIndex);

	/// <summary>
	/// CharSet.Unicode makes the call bind to SendMessageW.
	/// </summary>
	[DllImport(Dll, CharSet = CharSet.Unicode)]
	public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool InvalidateRect(IntPtr hWnd, IntPtr lpRect, [MarshalAs(UnmanagedType.Bool)] bool bErase);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SetCursorPos(int x, int y);

	/// <summary>
	/// With MONITOR_DEFAULTTONULL the result is zero when the window touches no monitor.
	/// </summary>
	[DllImport(Dll)]
	public static extern IntPtr MonitorFromWindow(IntPtr hwnd, MonitorOptions dwFlags);
}
