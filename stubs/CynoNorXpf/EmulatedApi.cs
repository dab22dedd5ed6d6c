// Stand-in for CynoNor XPF's Win32 API emulation (not served here), which the shim's native entry
// points call through NativeApiCallbackTable. XPF's windowing, GDI, IME, hook and message emulation on
// Avalonia is not rebuilt: those calls return zero (FALSE, a null handle), as a failing Win32 call does.
// Memory copies, the performance counter and the thread id do their real work.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Atlantis.AtlantisLog;

namespace CynoNor.Xpf.WinApiShim;

public static unsafe class EmulatedApi
{
	/// <summary>Where the shim logs each call; no logging while null.</summary>
	public static LogWriter? Log { get; set; }

	public static IntPtr GetDC(IntPtr hWnd) => default;
	public static int GetSysColor(int nIndex) => default;
	public static uint GetDoubleClickTime() => default;
	public static int GetWindowPlacement(IntPtr hWnd, nint lpwndpl) => default;
	public static int SetWindowPlacement(IntPtr hWnd, nint lpwndpl) => default;
	public static int IsWindowEnabled(IntPtr hWnd) => default;
	public static int IsWindowVisible(IntPtr hWnd) => default;
	public static IntPtr CreateRectRgn(int x1, int y1, int x2, int y2) => default;
	public static int DeleteObject(IntPtr obj) => default;
	public static int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, int bRedraw) => default;
	public static int GetDeviceCaps(IntPtr hdc, int nIndex) => default;
	public static int ReleaseDC(IntPtr hWnd, IntPtr hDC) => default;
	public static int GetWindowLong(IntPtr hWnd, int nIndex) => default;
	public static int SetWindowLong(IntPtr hWnd, int nIndex, int newVal) => default;
	public static IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex) => default;
	public static IntPtr GetWindowLongPtrW(IntPtr hWnd, int nIndex) => default;
	public static IntPtr BeginDeferWindowPos(int nNumWindows) => default;
	public static int EndDeferWindowPos(IntPtr hWinPosInfo) => default;
	public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr newVal) => default;
	public static IntPtr SetWindowLongPtrW(IntPtr hWnd, int nIndex, IntPtr newVal) => default;
	public static IntPtr GetSystemMenu(IntPtr hWnd, int bRevert) => default;
	public static int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, int uFlags) => default;
	public static IntPtr SetFocus(IntPtr hWnd) => default;
	public static IntPtr SetActiveWindow(IntPtr hWnd) => default;
	public static int BringWindowToTop(IntPtr hWnd) => default;
	public static int IsWindow(IntPtr hWnd) => default;
	public static int IsChild(IntPtr hWndParent, IntPtr hwnd) => default;
	public static int ReleaseCapture() => default;
	public static IntPtr SendMessage(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam) => default;
	public static IntPtr SendMessageW(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam) => default;
	public static int PostMessage(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam) => default;
	public static int PostMessageW(IntPtr hWnd, int uMsg, IntPtr wParam, IntPtr lParam) => default;
	public static int UnregisterClass(IntPtr lpClassName, IntPtr hInstance) => default;
	public static IntPtr CreateCompatibleDC(IntPtr hdc) => default;
	public static int DestroyWindow(IntPtr hwnd) => default;
	public static int DeleteDC(IntPtr hdc) => default;
	public static IntPtr GetActiveWindow() => default;
	public static int GetSystemMetrics(int index) => default;
	public static int SetForegroundWindow(IntPtr hWnd) => default;
	public static IntPtr GetTopWindow(IntPtr hWnd) => default;
	public static IntPtr GetWindow(IntPtr hWnd, uint uCmd) => default;
	public static int EnableMenuItem(IntPtr hMenu, int uIDEnableItem, int uEnable) => default;
	public static IntPtr MonitorFromPoint(long point, uint dwFlags) => default;
	public static IntPtr MonitorFromRect(nint lprc, uint dwFlags) => default;
	public static IntPtr MonitorFromWindow(IntPtr handle, uint flags) => default;
	public static int GetMonitorInfo(IntPtr hMonitor, nint lpmi) => default;
	public static int EnumDisplayMonitors(IntPtr hdc, nint lprcClip, nint lpfnEnum, IntPtr data) => default;
	public static int GetMessagePos() => default;
	public static IntPtr GetCapture() => default;
	public static short GetKeyState(int vKey) => default;
	public static nint SetWindowsHookEx(int idHook, nint lpfn, nint hMod, uint dwThreadId) => default;
	public static int OffsetRect(IntPtr lprc, int x, int y) => default;
	public static int GetDpiForWindow(IntPtr hWnd) => default;
	public static IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int cx, int cy) => default;
	public static int GetMapMode(IntPtr hdc) => default;
	public static int SetMapMode(IntPtr hdc, int fnMapMode) => default;
	public static nint MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, nint dwNumberOfBytesToMap) => default;
	public static void RtlMoveMemory(IntPtr destination, IntPtr source, uint length) => Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
	public static void RtlZeroMemory(IntPtr destination, uint length) => NativeMemory.Clear((void*)destination, length);
	public static void CopyMemory(IntPtr destination, IntPtr source, uint length) => Buffer.MemoryCopy((void*)source, (void*)destination, length, length);
	public static nint GlobalAlloc(uint flags, uint dwBytes) => default;
	public static nint GlobalReAlloc(IntPtr hMem, uint dwBytes, uint flags) => default;
	public static nint GlobalFree(IntPtr hMem) => default;
	public static IntPtr HeapCreate(uint flOptions, uint initialSize, uint maximumSize) => default;
	public static IntPtr HeapAlloc(IntPtr hHeap, uint dwFlags, uint dwBytes) => default;
	public static IntPtr HeapReAlloc(IntPtr hHeap, uint dwFlags, IntPtr lpMem, uint dwBytes) => default;
	public static int HeapFree(IntPtr hHeap, uint dwFlags, IntPtr lpMem) => default;
	public static int HeapDestroy(IntPtr hHeap) => default;
	public static int UnmapViewOfFile(IntPtr lpBaseAddress) => default;
	public static int CloseHandle(IntPtr hObject) => default;
	public static nint GetStockObject(int i) => default;
	public static int IsThemeActive() => default;
	/// <summary>
	/// Returns the managed thread id in this stub, not the operating-system thread id that the
	/// Win32 GetCurrentThreadId returns. The value therefore will not match ids obtained from
	/// native thread APIs.
	/// </summary>
	public static int GetCurrentThreadId() => Environment.CurrentManagedThreadId;
	public static int EnumThreadWindows(int dwThreadId, nint lpfn, nint lParam) => default;
	public static nint GetFocus() => default;
	public static nint GetDesktopWindow() => default;
	public static nint WindowFromPoint(long p) => default;
	public static uint GetCaretBlinkTime() => default;
	public static nint DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => default;
	public static nint DefWindowProcW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => default;
	public static int ImmSetConversionStatus(IntPtr hIMC, int conversion, int sentence) => default;
	public static IntPtr ImmCreateContext() => default;
	public static int ImmDestroyContext(IntPtr hIMC) => default;
	public static IntPtr ImmGetContext(IntPtr hWnd) => default;
	public static int ImmReleaseContext(IntPtr hWnd, IntPtr hIMC) => default;
	public static IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC) => default;
	public static int ImmSetOpenStatus(IntPtr hIMC, int open) => default;
	public static int ImmGetOpenStatus(IntPtr hIMC) => default;
	public static int ImmNotifyIME(IntPtr hIMC, int dwAction, int dwIndex, int dwValue) => default;
	public static int ImmGetProperty(IntPtr hkl, int flags) => default;
	public static IntPtr ImmGetDefaultIMEWnd(IntPtr hwnd) => default;
	public static int CreateCaret(IntPtr hWnd, IntPtr hBitmap, int width, int height) => default;
	public static int ShowCaret(IntPtr hWnd) => default;
	public static int HideCaret(IntPtr hWnd) => default;
	public static int DestroyCaret() => default;
	public static int SetCaretPos(int x, int y) => default;
	public static int EnumChildWindows(IntPtr window, nint callback, nint lParam) => default;
	public static int AddClipboardFormatListener(IntPtr hwnd) => default;
	public static int FindNextFile(IntPtr findHandle, IntPtr findData) => default;
	public static int FindClose(IntPtr findHandle) => default;
	public static int GetMessageTime() => default;
	public static uint TrackPopupMenuEx(IntPtr hmenu, uint fuFlags, int x, int y, IntPtr hwnd, IntPtr lptpm) => default;
	public static int UnhookWindowsHookEx(IntPtr hWnd) => default;
	public static int SetCursorPos(int x, int y) => default;
	public static int MessageBeep(int type) => default;
	public static int QueryPerformanceCounter(IntPtr lpPerformanceCount) => Write(lpPerformanceCount, Stopwatch.GetTimestamp());
	public static int QueryPerformanceFrequency(IntPtr lpFrequency) => Write(lpFrequency, Stopwatch.Frequency);
	public static uint GetShortPathNameW(IntPtr lpszLongPath, IntPtr lpszShortPath, uint cchBuffer) => default;
	public static uint GetShortPathNameA(IntPtr lpszLongPath, IntPtr lpszShortPath, uint cchBuffer) => default;

	private static int Write(IntPtr destination, long value)
	{
		*(long*)destination = value;
		return 1;
	}
}
