/*
 * Lets native code reach managed Win32 emulation. NativeApiCallbackTable holds one stdcall
 * function pointer per supported API. The Proxy_ methods are stdcall entry points that native code
 * can call through such pointers. Each proxy writes a trace line when EmulatedApi.Log has a value,
 * passes its arguments unchanged to the EmulatedApi method of the same name, and returns that
 * result without conversion. Exceptions are traced and rethrown only while a log is present. The
 * Dummy_ declarations bind the same API names as exports of the CynoNor.Xpf.WinApiShim.Native
 * library.
 */
using System;
using System.Runtime.InteropServices;
using Atlantis.AtlantisLog;
namespace CynoNor.Xpf.WinApiShim;

using UINT = UInt32;
using INT = Int32;
using BOOL = Int32;
using DWORD = UInt32;
using BYTE = Byte;
using WORD = UInt16;
using HBITMAP = IntPtr;
using LONG = Int32;
using LONG_PTR = IntPtr;
using HWND = IntPtr;
using LPCTSTR = IntPtr;
using HANDLE = IntPtr;
using LPCVOID = IntPtr;
using LPSTR = IntPtr;
using UCHAR = Byte;
using HDC = IntPtr;
using HMENU = IntPtr;
using HINSTANCE = IntPtr;
using WPARAM = IntPtr;
using LPARAM = IntPtr;
using ULONG = UInt32;
using LRESULT = IntPtr;
using SIZE_T = IntPtr;
using ULONG_PTR = IntPtr;
using LPWSTR = IntPtr;
using LPCWSTR = IntPtr;
using HRGN = IntPtr;
using DWORD_PTR = IntPtr;
using HICON = IntPtr;
using HFILE = IntPtr;
using HHOOK = IntPtr;
using HMONITOR = IntPtr;
using HGDIOBJ = IntPtr;
using HRESULT = IntPtr;
using HIMC = IntPtr;
using HKL = IntPtr;
using ATOM = Int16;
using HIML = IntPtr;
using HLOCAL = IntPtr;
using PVOID = IntPtr;
using HEAPHANDLE = IntPtr;
using HPARAM = IntPtr;
using TP_WIN32_PRIORITY = Int32;
using System.Runtime.CompilerServices;

/// <summary>
/// Unsafe because its fields are unmanaged function pointers. Each holds a bare code address with
/// no delegate object, no GC tracking and no marshaling, so argument types must match the native
/// prototype exactly. A field that is never assigned holds a null pointer, which must not be
/// called.
/// </summary>
internal unsafe struct NativeApiCallbackTable
{
	/// <summary>
	/// Stdcall fixes the convention for 32-bit x86; on x64 and ARM64 there is a single platform
	/// convention and the modifier has no effect. A device context returned here is paired with
	/// pReleaseDC.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, HDC> pGetDC;
	public delegate* unmanaged[Stdcall]<INT, INT> pGetSysColor;
	/// <summary>
	/// The void* is an in/out buffer whose layout depends on the action code in the first UINT. The
	/// second UINT is an action-specific value and the last carries the update flags.
	/// </summary>
	public delegate* unmanaged[Stdcall]<UINT, UINT, void*, UINT, BOOL> pSystemParametersInfo;
	public delegate* unmanaged[Stdcall]<UINT, UINT, void*, UINT, BOOL> pSystemParametersInfoW;
	public delegate* unmanaged[Stdcall]<UINT> pGetDoubleClickTime;
	/// <summary>
	/// The placement record travels as a plain address rather than a typed pointer, so the caller
	/// supplies and owns the buffer the callee reads or fills.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, IntPtr, BOOL> pGetWindowPlacement;
	public delegate* unmanaged[Stdcall]<HWND, IntPtr, BOOL> pSetWindowPlacement;
	/// <summary>
	/// A typed pointer such as RECT* requires RECT to be an unmanaged struct. In Win32 the callee
	/// writes the four window edges in screen coordinates.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, RECT*, BOOL> pGetWindowRect;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pIsWindowEnabled;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pIsWindowVisible;
	/// <summary>
	/// A region created here is a GDI object that is released with pDeleteObject. After a
	/// successful pSetWindowRgn the Win32 contract gives ownership to the system, and the caller
	/// must not delete it.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, INT, INT, INT, HRGN> pCreateRectRgn;
	public delegate* unmanaged[Stdcall]<HGDIOBJ, BOOL> pDeleteObject;
	public delegate* unmanaged[Stdcall]<HWND, HRGN, BOOL, INT> pSetWindowRgn;
	/// <summary>
	/// The INT index selects which device capability comes back; the set of indexes is defined by
	/// Win32 GDI.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HDC, INT, INT> pGetDeviceCaps;
	public delegate* unmanaged[Stdcall]<HWND, HDC, INT> pReleaseDC;
	/// <summary>
	/// The result is an NTSTATUS carried as LONG, where zero means success. The caller sets the
	/// structure's size field before the call.
	/// </summary>
	public delegate* unmanaged[Stdcall]<RTL_OSVERSIONINFOW*, LONG> pRtlGetVersion;
	/// <summary>
	/// Four version numbers go in, and the product type is written through the INT* out parameter.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, INT, INT, INT, INT*, BOOL> pGetProductInfo;
	/// <summary>
	/// GetWindowLong returns a 32-bit LONG even in a 64-bit process, so a pointer value
	/// 0x1_00000010 stored in a slot comes back as 0x10. The Ptr variants below return the full
	/// pointer width.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG> pGetWindowLong;
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG, LONG> pSetWindowLong;
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG_PTR> pGetWindowLongPtr;
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG_PTR> pGetWindowLongPtrW;
	/// <summary>
	/// The handle from pBeginDeferWindowPos is meant for pEndDeferWindowPos, which applies the
	/// batched moves together. The INT is an initial capacity hint.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, HANDLE> pBeginDeferWindowPos;
	public delegate* unmanaged[Stdcall]<HANDLE, BOOL> pEndDeferWindowPos;
	/// <summary>
	/// Returns the value the slot held before. A zero return can mean failure or a previous value
	/// of zero.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG_PTR, LONG_PTR> pSetWindowLongPtr;
	public delegate* unmanaged[Stdcall]<HWND, INT, LONG_PTR, LONG_PTR> pSetWindowLongPtrW;
	/// <summary>
	/// A nonzero BOOL resets the window menu to the default copy instead of returning a handle to
	/// edit; in Win32 that reset call returns zero.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, BOOL, HMENU> pGetSystemMenu;
	/// <summary>
	/// The arguments are target window, z-order anchor, x, y, width, height and flag bits. The
	/// flags decide which of position, size and z-order are left alone.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, HWND, INT, INT, INT, INT, INT, BOOL> pSetWindowPos;
	public delegate* unmanaged[Stdcall]<HWND, INT*, BOOL> pSetWindowDisplayAffinity;
	public delegate* unmanaged[Stdcall]<HWND, HWND> pSetFocus;
	public delegate* unmanaged[Stdcall]<HWND, HWND> pSetActiveWindow;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pBringWindowToTop;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pIsWindow;
	public delegate* unmanaged[Stdcall]<HWND, HWND, BOOL> pIsChild;
	/// <summary>
	/// char* is a UTF-16 string and byte* an 8-bit ANSI string, and both must end with a zero
	/// terminator. The Ex forms add a reserved HANDLE and load flags.
	/// </summary>
	public delegate* unmanaged[Stdcall]<char*, HINSTANCE> pLoadLibrary;
	public delegate* unmanaged[Stdcall]<byte*, HINSTANCE> pLoadLibraryA;
	public delegate* unmanaged[Stdcall]<char*, HINSTANCE> pLoadLibraryW;
	public delegate* unmanaged[Stdcall]<char*, HANDLE, INT, HINSTANCE> pLoadLibraryEx;
	public delegate* unmanaged[Stdcall]<byte*, HANDLE, INT, HINSTANCE> pLoadLibraryExA;
	public delegate* unmanaged[Stdcall]<char*, HANDLE, INT, HINSTANCE> pLoadLibraryExW;
	/// <summary>
	/// The last INT sizes the void* buffer in characters, not bytes. In Win32 a size of zero
	/// returns a read-only pointer to the resource text instead of copying it.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HINSTANCE, UINT, void*, INT, INT> pLoadString;
	public delegate* unmanaged[Stdcall]<HINSTANCE, UINT, void*, INT, INT> pLoadStringW;
	public delegate* unmanaged[Stdcall]<BOOL> pReleaseCapture;
	/// <summary>
	/// SendMessage waits for the window procedure and returns its LRESULT, whereas pPostMessage
	/// below only queues the message and reports whether queuing worked.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, INT, WPARAM, LPARAM, LRESULT> pSendMessage;
	public delegate* unmanaged[Stdcall]<HWND, INT, WPARAM, LPARAM, LRESULT> pSendMessageW;
	public delegate* unmanaged[Stdcall]<TRACKMOUSEEVENT*, BOOL> pTrackMouseEvent;
	public delegate* unmanaged[Stdcall]<HWND, INT, WPARAM, LPARAM, BOOL> pPostMessage;
	public delegate* unmanaged[Stdcall]<HWND, INT, WPARAM, LPARAM, BOOL> pPostMessageW;
	/// <summary>
	/// The INT return is an HRESULT, and the answer itself is written through the BOOL pointer.
	/// </summary>
	public delegate* unmanaged[Stdcall]<BOOL*, INT> pDwmIsCompositionEnabled;
	public delegate* unmanaged[Stdcall]<HWND, MARGINS*, INT> pDwmExtendFrameIntoClientArea;
	/// <summary>
	/// Takes the class description as an untyped pointer, while pRegisterClassExW takes a typed
	/// WNDCLASSEX*. Both return a 16-bit ATOM that is zero on failure.
	/// </summary>
	public delegate* unmanaged[Stdcall]<void*, ATOM> pRegisterClass;
	public delegate* unmanaged[Stdcall]<LPCTSTR, HINSTANCE, BOOL> pUnregisterClass;
	/// <summary>
	/// Takes twelve arguments in Win32 order: extended style, class name or atom, title, style, x,
	/// y, width, height, parent, menu, instance and creation parameter.
	/// </summary>
	public delegate* unmanaged[Stdcall]<DWORD, void*, void*, DWORD, INT, INT, INT, INT, HWND, HMENU, HINSTANCE, PVOID, HWND> pCreateWindowEx;
	public delegate* unmanaged[Stdcall]<DWORD, void*, void*, DWORD, INT, INT, INT, INT, HWND, HMENU, HINSTANCE, PVOID, HWND> pCreateWindowExW;
	public delegate* unmanaged[Stdcall]<HDC, HDC> pCreateCompatibleDC;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pDestroyWindow;
	public delegate* unmanaged[Stdcall]<HDC, BOOL> pDeleteDC;
	public delegate* unmanaged[Stdcall]<HWND> pGetActiveWindow;
	public delegate* unmanaged[Stdcall]<INT, INT> pGetSystemMetrics;
	/// <summary>
	/// Takes a process handle and writes the awareness level through INT*; the INT return is an
	/// HRESULT.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HANDLE, INT*, INT> pGetProcessDpiAwareness;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pSetForegroundWindow;
	public delegate* unmanaged[Stdcall]<HWND, HWND> pGetTopWindow;
	/// <summary>
	/// The INT size counts UTF-16 characters in the char* buffer, and the return is the number of
	/// characters written.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HINSTANCE, char*, INT, INT> pGetModuleFileName;
	/// <summary>
	/// The two void* arrays receive large and small icon handles, and the last INT limits how many
	/// are extracted.
	/// </summary>
	public delegate* unmanaged[Stdcall]<void*, INT, void*, void*, INT, INT> pExtractIconEx;
	public delegate* unmanaged[Stdcall]<void*, INT, void*, void*, INT, INT> pExtractIconExW;
	public delegate* unmanaged[Stdcall]<POINT*, BOOL> pGetCursorPos;
	public delegate* unmanaged[Stdcall]<HWND, UINT, HWND> pGetWindow;
	public delegate* unmanaged[Stdcall]<HMENU, INT, INT, BOOL> pEnableMenuItem;
	/// <summary>
	/// A POINT is passed by value packed into one 64-bit long, with x in the low 32 bits and y in
	/// the high 32 on little-endian hardware. So (100, 200) arrives as 200 × 4294967296 + 100 =
	/// 858993459300.
	/// </summary>
	public delegate* unmanaged[Stdcall]<long, DWORD, HMONITOR> pMonitorFromPoint;
	/// <summary>
	/// The rectangle is passed by address as IntPtr. The DWORD flags choose what to return when no
	/// monitor intersects it.
	/// </summary>
	public delegate* unmanaged[Stdcall]<IntPtr, DWORD, HMONITOR> pMonitorFromRect;
	public delegate* unmanaged[Stdcall]<HWND, DWORD, HMONITOR> pMonitorFromWindow;
	/// <summary>
	/// The IntPtr points to a caller-owned record whose size field the Win32 contract requires to
	/// be set before the call.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HMONITOR, IntPtr, BOOL> pGetMonitorInfo;
	/// <summary>
	/// The first IntPtr is an optional clip rectangle and the second the callback's code address.
	/// LPARAM is handed to every callback call unchanged.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HDC, IntPtr, IntPtr, LPARAM, BOOL> pEnumDisplayMonitors;
	/// <summary>
	/// Returns the cursor position of the last message packed into one INT, with x in the low 16
	/// bits and y in the high 16. So (100, 200) gives 200 × 65536 + 100 = 13107300.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT> pGetMessagePos;
	public delegate* unmanaged[Stdcall]<HWND> pGetCapture;
	/// <summary>
	/// The short has its top bit set while the key is down and its low bit set while the key is
	/// toggled, so a pressed key reads negative.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, short> pGetKeyState;
	/// <summary>
	/// One DWORD* serves every attribute because the byte size travels in the next DWORD. The uint
	/// return is an HRESULT.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, INT, DWORD*, DWORD, uint> pDwmGetWindowAttribute;
	public delegate* unmanaged[Stdcall]<HWND, INT, DWORD*, DWORD, uint> pDwmSetWindowAttribute;
	/// <summary>
	/// The WTA_OPTIONS pointer and the final DWORD size describe the option block, and the INT
	/// return is an HRESULT.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, DWORD, WTA_OPTIONS*, DWORD, INT> pSetWindowThemeAttribute;
	/// <summary>
	/// The IntPtr is the hook procedure's code address. In Win32 a thread id of zero installs the
	/// hook for every thread on the desktop.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, IntPtr, HINSTANCE, DWORD, HHOOK> pSetWindowsHookEx;
	/// <summary>
	/// A null char* asks for the handle of the process executable itself.
	/// </summary>
	public delegate* unmanaged[Stdcall]<char*, IntPtr> pGetModuleHandle;
	public delegate* unmanaged[Stdcall]<char*, IntPtr> pGetModuleHandleW;
	public delegate* unmanaged[Stdcall]<IntPtr, INT, INT, BOOL> pOffsetRect;
	/// <summary>
	/// Writes horizontal and vertical DPI through the two UINT pointers. 96 is the 100% baseline,
	/// so 144 means 150%.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HMONITOR, INT, UINT*, UINT*, INT> pGetDpiForMonitor;
	public delegate* unmanaged[Stdcall]<HWND, INT> pGetDpiForWindow;
	/// <summary>
	/// The last two INTs are the width and height of the ellipse that rounds the corners.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, INT, INT, INT, INT, INT, HRGN> pCreateRoundRectRgn;
	public delegate* unmanaged[Stdcall]<RECT*, HRGN> pCreateRectRgnIndirect;
	public delegate* unmanaged[Stdcall]<HDC, INT> pGetMapMode;
	/// <summary>
	/// Returns the previous mapping mode, or zero on failure, so a caller can restore the old mode
	/// with a second call.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HDC, INT, INT> pSetMapMode;
	/// <summary>
	/// Window and viewport extents together set the logical-to-device scale under scalable mapping
	/// modes. The SIZE* receives the previous extent and may be null.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HDC, INT, INT, SIZE*, BOOL> pSetWindowExtEx;
	public delegate* unmanaged[Stdcall]<HDC, INT, INT, SIZE*, BOOL> pSetViewportExtEx;
	/// <summary>
	/// The maximum size is split into two DWORDs, high then low: 6 GiB (6442450944 bytes) is passed
	/// as high 1 and low 2147483648. The char* names the mapping and may be null.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HANDLE, IntPtr, DWORD, DWORD, DWORD, char*, HANDLE> pCreateFileMapping;
	/// <summary>
	/// The view offset is split into high and low like the mapping size, but the byte count is a
	/// pointer-sized SIZE_T. A count of zero maps from the offset to the end of the mapping.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HANDLE, DWORD, DWORD, DWORD, SIZE_T, IntPtr> pMapViewOfFile;
	/// <summary>
	/// These three return nothing. Their DWORD length limits one copy or clear to 4294967295 bytes.
	/// In Win32, RtlMoveMemory tolerates overlapping ranges, while CopyMemory makes no such
	/// promise.
	/// </summary>
	public delegate* unmanaged[Stdcall]<IntPtr, IntPtr, DWORD, void> pRtlMoveMemory;
	public delegate* unmanaged[Stdcall]<IntPtr, DWORD, void> pRtlZeroMemory;
	public delegate* unmanaged[Stdcall]<IntPtr, IntPtr, DWORD, void> pCopyMemory;
	/// <summary>
	/// Takes flags first, then size, and returns zero on failure. pGlobalReAlloc uses a different
	/// order: handle, size, then flags.
	/// </summary>
	public delegate* unmanaged[Stdcall]<UINT, UINT, IntPtr> pGlobalAlloc;
	public delegate* unmanaged[Stdcall]<IntPtr, UINT, UINT, IntPtr> pGlobalReAlloc;
	public delegate* unmanaged[Stdcall]<IntPtr, IntPtr> pGlobalFree;
	/// <summary>
	/// A heap handle from pHeapCreate is the first argument to the alloc, realloc and free calls
	/// made on that heap. pHeapDestroy releases every block it still holds at once.
	/// </summary>
	public delegate* unmanaged[Stdcall]<DWORD, DWORD, DWORD, HANDLE> pHeapCreate;
	public delegate* unmanaged[Stdcall]<HANDLE, DWORD, DWORD, IntPtr> pHeapAlloc;
	public delegate* unmanaged[Stdcall]<HANDLE, DWORD, IntPtr, DWORD, IntPtr> pHeapReAlloc;
	public delegate* unmanaged[Stdcall]<HANDLE, DWORD, IntPtr, BOOL> pHeapFree;
	public delegate* unmanaged[Stdcall]<HANDLE, BOOL> pHeapDestroy;
	/// <summary>
	/// Takes the base address returned by pMapViewOfFile, not the mapping handle, which
	/// pCloseHandle closes separately.
	/// </summary>
	public delegate* unmanaged[Stdcall]<IntPtr, BOOL> pUnmapViewOfFile;
	public delegate* unmanaged[Stdcall]<HANDLE, BOOL> pCloseHandle;
	/// <summary>
	/// Stock objects belong to the system, so deleting them with pDeleteObject is not needed.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, HGDIOBJ> pGetStockObject;
	public delegate* unmanaged[Stdcall]<WNDCLASSEX*, ATOM> pRegisterClassExW;
	public delegate* unmanaged[Stdcall]<BOOL> pIsThemeActive;
	public delegate* unmanaged[Stdcall]<INT> pGetCurrentThreadId;
	/// <summary>
	/// Takes the thread id, the callback's code address, and an LPARAM that reaches each callback
	/// call unchanged.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, IntPtr, LPARAM, BOOL> pEnumThreadWindows;
	public delegate* unmanaged[Stdcall]<HWND> pGetFocus;
	public delegate* unmanaged[Stdcall]<HWND> pGetDesktopWindow;
	/// <summary>
	/// Receives its point packed into a long the same way as pMonitorFromPoint.
	/// </summary>
	public delegate* unmanaged[Stdcall]<long, HWND> pWindowFromPoint;
	public delegate* unmanaged[Stdcall]<UINT> pGetCaretBlinkTime;
	public delegate* unmanaged[Stdcall]<HWND, WINDOWINFO*, BOOL> pGetWindowInfo;
	/// <summary>
	/// The message id is a UINT here but an INT in pSendMessage and pPostMessage. Both are 32 bits,
	/// so ids above 0x7FFFFFFF differ only in sign.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, UINT, WPARAM, LPARAM, LRESULT> pDefWindowProc;
	public delegate* unmanaged[Stdcall]<HWND, UINT, WPARAM, LPARAM, LRESULT> pDefWindowProcW;
	/// <summary>
	/// The IMM calls work on an input context handle. A context from pImmGetContext goes back
	/// through pImmReleaseContext, while one from pImmCreateContext is ended with
	/// pImmDestroyContext.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HIMC, INT*, INT*, BOOL> pImmGetConversionStatus;
	public delegate* unmanaged[Stdcall]<HIMC, INT, INT, BOOL> pImmSetConversionStatus;
	public delegate* unmanaged[Stdcall]<HIMC> pImmCreateContext;
	public delegate* unmanaged[Stdcall]<HIMC, BOOL> pImmDestroyContext;
	public delegate* unmanaged[Stdcall]<HWND, HIMC> pImmGetContext;
	public delegate* unmanaged[Stdcall]<HWND, HIMC, BOOL> pImmReleaseContext;
	/// <summary>
	/// Returns the context previously tied to the window, so a caller can restore it later with a
	/// second call.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, HIMC, HIMC> pImmAssociateContext;
	public delegate* unmanaged[Stdcall]<HIMC, BOOL, BOOL> pImmSetOpenStatus;
	public delegate* unmanaged[Stdcall]<HIMC, BOOL> pImmGetOpenStatus;
	public delegate* unmanaged[Stdcall]<HIMC, INT, INT, INT, BOOL> pImmNotifyIME;
	public delegate* unmanaged[Stdcall]<HKL, INT, INT> pImmGetProperty;
	/// <summary>
	/// Returns a LONG byte count, or a negative error code. A buffer length of zero asks only for
	/// the required size.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HIMC, INT, void*, INT, LONG> pImmGetCompositionStringW;
	public delegate* unmanaged[Stdcall]<HIMC, INT, void*, INT, LONG> pImmGetCompositionString;
	public delegate* unmanaged[Stdcall]<HIMC, void*, BOOL> pImmSetCompositionFontW;
	public delegate* unmanaged[Stdcall]<HIMC, void*, BOOL> pImmSetCompositionFont;
	public delegate* unmanaged[Stdcall]<HKL, HWND, INT, void*, BOOL> pImmConfigureIMEW;
	public delegate* unmanaged[Stdcall]<HIMC, void*, BOOL> pImmSetCompositionWindow;
	public delegate* unmanaged[Stdcall]<HIMC, void*, BOOL> pImmSetCandidateWindow;
	public delegate* unmanaged[Stdcall]<HWND, HWND> pImmGetDefaultIMEWnd;
	/// <summary>
	/// The caret is a single per-thread resource. pCreateCaret replaces any existing caret, calls
	/// to pShowCaret and pHideCaret are cumulative, and pDestroyCaret removes the caret.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, HBITMAP, INT, INT, INT> pCreateCaret;
	public delegate* unmanaged[Stdcall]<HWND, INT> pShowCaret;
	public delegate* unmanaged[Stdcall]<HWND, INT> pHideCaret;
	public delegate* unmanaged[Stdcall]<INT> pDestroyCaret;
	public delegate* unmanaged[Stdcall]<INT, INT, BOOL> pSetCaretPos;
	/// <summary>
	/// With the allocate-buffer flag, the IntPtr* receives a pointer to a system-allocated buffer;
	/// otherwise it addresses the caller's buffer, whose size is given by the INT after it.
	/// </summary>
	public delegate* unmanaged[Stdcall]<INT, LPCVOID, INT, INT, IntPtr*, INT, IntPtr, DWORD> pFormatMessageW;
	public delegate* unmanaged[Stdcall]<void*, void*, HWND> pFindWindow;
	public delegate* unmanaged[Stdcall]<HWND, IntPtr, LPARAM, BOOL> pEnumChildWindows;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pAddClipboardFormatListener;
	/// <summary>
	/// The search handle from pFindFirstFile feeds pFindNextFile until that reports no more files.
	/// It is released with pFindClose, not pCloseHandle.
	/// </summary>
	public delegate* unmanaged[Stdcall]<char*, IntPtr, HANDLE> pFindFirstFile;
	public delegate* unmanaged[Stdcall]<HANDLE, IntPtr, BOOL> pFindNextFile;
	public delegate* unmanaged[Stdcall]<HANDLE, BOOL> pFindClose;
	/// <summary>
	/// Writes an interface pointer through void* and returns an HRESULT as INT.
	/// </summary>
	public delegate* unmanaged[Stdcall]<void*, INT> pTF_CreateThreadMgr;
	public delegate* unmanaged[Stdcall]<LONG> pGetMessageTime;
	public delegate* unmanaged[Stdcall]<HWND, RECT*, BOOL> pGetClientRect;
	/// <summary>
	/// With the return-command flag set, the UINT result is the chosen item id, or zero when
	/// nothing is chosen.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HMENU, UINT, INT, INT, HWND, IntPtr, UINT> pTrackPopupMenuEx;
	/// <summary>
	/// Grows the RECT in place from a client size to the window size for the given styles. The UINT
	/// menu flag adds room for a menu bar.
	/// </summary>
	public delegate* unmanaged[Stdcall]<RECT*, DWORD, UINT, DWORD, UINT> pAdjustWindowRectEx;
	public delegate* unmanaged[Stdcall]<HWND, RECT*, HRGN, UINT, BOOL> pRedrawWindow;
	/// <summary>
	/// A null RECT* marks the whole client area for repaint, and the BOOL asks for the background
	/// to be erased.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, RECT*, BOOL, BOOL> pInvalidateRect;
	public delegate* unmanaged[Stdcall]<HWND, BOOL> pUnhookWindowsHookEx;
	/// <summary>
	/// The UINT after the struct pointer is that struct's byte size, so the A and W variants each
	/// need the size of their own struct type.
	/// </summary>
	public delegate* unmanaged[Stdcall]<void*, DWORD, SHFILEINFOA*, UINT, UINT, DWORD_PTR> pSHGetFileInfo;
	public delegate* unmanaged[Stdcall]<void*, DWORD, SHFILEINFOW*, UINT, UINT, DWORD_PTR> pSHGetFileInfoW;
	/// <summary>
	/// Converts the POINT in place from screen to client coordinates of the window.
	/// </summary>
	public delegate* unmanaged[Stdcall]<HWND, POINT*, BOOL> pScreenToClient;
	public delegate* unmanaged[Stdcall]<INT, INT, BOOL> pSetCursorPos;
	public delegate* unmanaged[Stdcall]<INT, BOOL> pMessageBeep;
	/// <summary>
	/// The counter and frequency are written as 64-bit values through a plain IntPtr. Elapsed
	/// seconds are the counter difference divided by the frequency.
	/// </summary>
	public delegate* unmanaged[Stdcall]<IntPtr, BOOL> pQueryPerformanceCounter;
	public delegate* unmanaged[Stdcall]<IntPtr, BOOL> pQueryPerformanceFrequency;
	/// <summary>
	/// The DWORD buffer size is in characters. In Win32, when the buffer is too small the return is
	/// the size needed, including the terminator.
	/// </summary>
	public delegate* unmanaged[Stdcall]<LPWSTR, LPWSTR, DWORD, DWORD> pGetShortPathNameW;
	public delegate* unmanaged[Stdcall]<LPSTR, LPSTR, DWORD, DWORD> pGetShortPathNameA;
	
	/// <summary>
	/// Each Dummy_ declaration binds a private managed name to the export of that API name in
	/// CynoNor.Xpf.WinApiShim.Native. The library is loaded and the export is looked up on first
	/// call, so a missing library or export surfaces then as DllNotFoundException or
	/// EntryPointNotFoundException.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDC")] private static extern IntPtr    Dummy_GetDC(HWND hWnd);
	/// <summary>
	/// DllImport uses the platform Winapi convention by default, which is stdcall on 32-bit
	/// Windows, so these declarations agree with the Stdcall fields above.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetSysColor")] private static extern INT       Dummy_GetSysColor(INT nIndex);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SystemParametersInfo")] private static extern BOOL      Dummy_SystemParametersInfo(UINT uiAction, UINT uiParam, void* pvParam, UINT fWinIni);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SystemParametersInfoW")] private static extern BOOL      Dummy_SystemParametersInfoW(UINT uiAction, UINT uiParam, void* pvParam, UINT fWinIni);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDoubleClickTime")] private static extern UINT      Dummy_GetDoubleClickTime();
	/// <summary>
	/// nint and IntPtr are the same type, so this address parameter matches the IntPtr field type
	/// above.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowPlacement")] private static extern BOOL      Dummy_GetWindowPlacement(HWND hWnd, nint lpwndpl);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowPlacement")] private static extern BOOL      Dummy_SetWindowPlacement(HWND hWnd, nint lpwndpl);
	/// <summary>
	/// Pointer parameters are allowed here because the enclosing struct is unsafe. Being blittable,
	/// they pass through with no copying.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowRect")] private static extern BOOL      Dummy_GetWindowRect(HWND hWnd, RECT* lpRect);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "IsWindowEnabled")] private static extern BOOL      Dummy_IsWindowEnabled(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "IsWindowVisible")] private static extern BOOL      Dummy_IsWindowVisible(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateRectRgn")] private static extern HRGN      Dummy_CreateRectRgn(INT x1, INT y1, INT x2, INT y2);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DeleteObject")] private static extern BOOL      Dummy_DeleteObject(HGDIOBJ obj);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowRgn")] private static extern INT       Dummy_SetWindowRgn(HWND hWnd, HRGN hRgn, BOOL bRedraw);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDeviceCaps")] private static extern INT       Dummy_GetDeviceCaps(HDC hdc, INT nIndex);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ReleaseDC")] private static extern INT       Dummy_ReleaseDC(HWND hWnd, HDC hDC);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RtlGetVersion")] private static extern LONG      Dummy_RtlGetVersion(RTL_OSVERSIONINFOW* lpVersionInformation);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetProductInfo")] private static extern BOOL      Dummy_GetProductInfo(INT dwOSMajorVersion, INT dwOSMinorVersion, INT dwSpMajorVersion, INT dwSpMinorVersion, INT* pdwReturnedProductType);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowLong")] private static extern LONG      Dummy_GetWindowLong(HWND hWnd, INT nIndex);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowLong")] private static extern LONG      Dummy_SetWindowLong(HWND hWnd, INT nIndex, LONG newVal);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowLongPtr")] private static extern LONG_PTR  Dummy_GetWindowLongPtr(HWND hWnd, INT nIndex);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowLongPtrW")] private static extern LONG_PTR  Dummy_GetWindowLongPtrW(HWND hWnd, INT nIndex);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "BeginDeferWindowPos")] private static extern HANDLE    Dummy_BeginDeferWindowPos(INT nNumWindows);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "EndDeferWindowPos")] private static extern BOOL      Dummy_EndDeferWindowPos(HANDLE hWinPosInfo);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowLongPtr")] private static extern LONG_PTR  Dummy_SetWindowLongPtr(HWND hWnd, INT nIndex, LONG_PTR newVal);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowLongPtrW")] private static extern LONG_PTR  Dummy_SetWindowLongPtrW(HWND hWnd, INT nIndex, LONG_PTR newVal);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetSystemMenu")] private static extern HMENU     Dummy_GetSystemMenu(HWND hWnd, BOOL bRevert);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowPos")] private static extern BOOL      Dummy_SetWindowPos(HWND hWnd, HWND hWndInsertAfter, INT x, INT y, INT cx, INT cy, INT uFlags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowDisplayAffinity")] private static extern BOOL      Dummy_SetWindowDisplayAffinity(HWND hWnd, INT* dwAffinity);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetFocus")] private static extern HWND      Dummy_SetFocus(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetActiveWindow")] private static extern HWND      Dummy_SetActiveWindow(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "BringWindowToTop")] private static extern BOOL      Dummy_BringWindowToTop(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "IsWindow")] private static extern BOOL      Dummy_IsWindow(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "IsChild")] private static extern BOOL      Dummy_IsChild(HWND hWndParent, HWND hwnd);
	/// <summary>
	/// char* and byte* are raw pointers, so no string marshaling takes place and the caller must
	/// already hold a zero-terminated buffer.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibrary")] private static extern HINSTANCE Dummy_LoadLibrary(char* lpLib);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibraryA")] private static extern HINSTANCE Dummy_LoadLibraryA(byte* lpLib);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibraryW")] private static extern HINSTANCE Dummy_LoadLibraryW(char* lpLib);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibraryEx")] private static extern HINSTANCE Dummy_LoadLibraryEx(char* lpLib, HANDLE hFile, INT flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibraryExA")] private static extern HINSTANCE Dummy_LoadLibraryExA(byte* lpLib, HANDLE hFile, INT flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadLibraryExW")] private static extern HINSTANCE Dummy_LoadLibraryExW(char* lpLib, HANDLE hFile, INT flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadString")] private static extern INT       Dummy_LoadString(HINSTANCE hInstance, UINT uID, void* lpBuffer, INT cchBufferMax);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "LoadStringW")] private static extern INT       Dummy_LoadStringW(HINSTANCE hInstance, UINT uID, void* lpBuffer, INT cchBufferMax);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ReleaseCapture")] private static extern BOOL      Dummy_ReleaseCapture();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SendMessage")] private static extern LRESULT   Dummy_SendMessage(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SendMessageW")] private static extern LRESULT   Dummy_SendMessageW(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "TrackMouseEvent")] private static extern BOOL      Dummy_TrackMouseEvent(TRACKMOUSEEVENT* lpEventTrack);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "PostMessage")] private static extern BOOL      Dummy_PostMessage(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "PostMessageW")] private static extern BOOL      Dummy_PostMessageW(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DwmIsCompositionEnabled")] private static extern INT       Dummy_DwmIsCompositionEnabled(BOOL* enabled);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DwmExtendFrameIntoClientArea")] private static extern INT       Dummy_DwmExtendFrameIntoClientArea(HWND hWnd, MARGINS* pMarInset);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RegisterClass")] private static extern ATOM      Dummy_RegisterClass(void* wc);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "UnregisterClass")] private static extern BOOL      Dummy_UnregisterClass(LPCTSTR lpClassName, HINSTANCE hInstance);
	/// <summary>
	/// The final nint carries the creation parameter as a plain address, just as PVOID does in the
	/// matching field.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateWindowEx")] private static extern HWND      Dummy_CreateWindowEx(DWORD dwExStyle, void* lpClassName, void* lpWindowName, DWORD dwStyle, INT x, INT y, INT nWidth, INT nHeight, HWND hWndParent, HMENU hMenu, HINSTANCE hInstance, nint lpParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateWindowExW")] private static extern HWND      Dummy_CreateWindowExW(DWORD dwExStyle, void* lpClassName, void* lpWindowName, DWORD dwStyle, INT x, INT y, INT nWidth, INT nHeight, HWND hWndParent, HMENU hMenu, HINSTANCE hInstance, nint lpParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateCompatibleDC")] private static extern HDC       Dummy_CreateCompatibleDC(HDC hdc);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DestroyWindow")] private static extern BOOL      Dummy_DestroyWindow(HWND hwnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DeleteDC")] private static extern BOOL      Dummy_DeleteDC(HDC hdc);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetActiveWindow")] private static extern HWND      Dummy_GetActiveWindow();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetSystemMetrics")] private static extern INT       Dummy_GetSystemMetrics(INT index);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetProcessDpiAwareness")] private static extern INT       Dummy_GetProcessDpiAwareness(HANDLE hWnd, INT* value);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetForegroundWindow")] private static extern BOOL      Dummy_SetForegroundWindow(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetTopWindow")] private static extern HWND      Dummy_GetTopWindow(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetModuleFileName")] private static extern INT       Dummy_GetModuleFileName(HINSTANCE module, char* lpFilename, INT nSize);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ExtractIconEx")] private static extern INT       Dummy_ExtractIconEx(void* lpszFile, INT nIconIndex, void* phiconLarge, void* phiconSmall, INT nIcons);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ExtractIconExW")] private static extern INT       Dummy_ExtractIconExW(void* lpszFile, INT nIconIndex, void* phiconLarge, void* phiconSmall, INT nIcons);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetCursorPos")] private static extern BOOL      Dummy_GetCursorPos(POINT* lpPoint);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindow")] private static extern HWND      Dummy_GetWindow(HWND hWnd, UINT uCmd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "EnableMenuItem")] private static extern BOOL      Dummy_EnableMenuItem(HMENU hMenu, INT uIDEnableItem, INT uEnable);
	/// <summary>
	/// Takes the same 64-bit packed point as the pMonitorFromPoint field.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "MonitorFromPoint")] private static extern HMONITOR  Dummy_MonitorFromPoint(long point, DWORD dwFlags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "MonitorFromRect")] private static extern HMONITOR  Dummy_MonitorFromRect(IntPtr lprc, DWORD dwFlags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "MonitorFromWindow")] private static extern HMONITOR  Dummy_MonitorFromWindow(IntPtr handle, DWORD flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetMonitorInfo")] private static extern BOOL      Dummy_GetMonitorInfo(HMONITOR hMonitor, nint lpmi);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "EnumDisplayMonitors")] private static extern BOOL      Dummy_EnumDisplayMonitors(HDC hdc, nint lprcClip, nint lpfnEnum, IntPtr data);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetMessagePos")] private static extern INT       Dummy_GetMessagePos();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetCapture")] private static extern HWND      Dummy_GetCapture();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetKeyState")] private static extern short     Dummy_GetKeyState(INT vKey);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DwmGetWindowAttribute")] private static extern uint      Dummy_DwmGetWindowAttribute(HWND hwnd, INT attribute, DWORD* pvAttribute, DWORD cbAttribute);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DwmSetWindowAttribute")] private static extern uint      Dummy_DwmSetWindowAttribute(HWND hwnd, INT attribute, DWORD* pvAttribute, DWORD cbAttribute);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowThemeAttribute")] private static extern INT       Dummy_SetWindowThemeAttribute(HWND hWnd, DWORD wtype, WTA_OPTIONS* attributes, DWORD size);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowsHookEx")] private static extern nint      Dummy_SetWindowsHookEx(INT idHook, nint lpfn, nint hMod, DWORD dwThreadId);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetModuleHandle")] private static extern IntPtr    Dummy_GetModuleHandle(char* lpModuleName);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetModuleHandleW")] private static extern IntPtr    Dummy_GetModuleHandleW(char* lpModuleName);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "OffsetRect")] private static extern int       Dummy_OffsetRect(IntPtr lprc, int x, int y);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDpiForMonitor")] private static extern int       Dummy_GetDpiForMonitor(IntPtr hMonitor, int dpiType, UINT* dpiX, UINT* dpiY);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDpiForWindow")] private static extern int       Dummy_GetDpiForWindow(IntPtr hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateRoundRectRgn")] private static extern IntPtr    Dummy_CreateRoundRectRgn(INT x1, INT y1, INT x2, INT y2, INT cx, INT cy);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateRectRgnIndirect")] private static extern IntPtr    Dummy_CreateRectRgnIndirect(RECT* lprc);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetMapMode")] private static extern int       Dummy_GetMapMode(HDC hdc);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetMapMode")] private static extern int       Dummy_SetMapMode(HDC hdc, INT fnMapMode);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetWindowExtEx")] private static extern int       Dummy_SetWindowExtEx(nint hdc, INT x, INT y, SIZE* lpsz);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetViewportExtEx")] private static extern int       Dummy_SetViewportExtEx(nint hdc, INT x, INT y, SIZE* lpsz);
	/// <summary>
	/// Spells out UInt32, the type DWORD aliases, so the size halves still line up with the table
	/// field.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateFileMapping")] private static extern IntPtr    Dummy_CreateFileMapping(IntPtr hFile, IntPtr lpFileMappingAttributes, UInt32  flProtect, UInt32 dwMaximumSizeHigh, UInt32  dwMaximumSizeLow, char* lpName);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "MapViewOfFile")] private static extern IntPtr    Dummy_MapViewOfFile(IntPtr hFileMappingObject, UInt32  dwDesiredAccess, UInt32  dwFileOffsetHigh, UInt32  dwFileOffsetLow, IntPtr dwNumberOfBytesToMap);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RtlMoveMemory")] private static extern void      Dummy_RtlMoveMemory(IntPtr destination, IntPtr source, UInt32   length);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RtlZeroMemory")] private static extern void      Dummy_RtlZeroMemory(IntPtr destination, UInt32 length);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CopyMemory")] private static extern void      Dummy_CopyMemory(IntPtr destination, IntPtr source, UInt32 length);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GlobalAlloc")] private static extern IntPtr    Dummy_GlobalAlloc(UInt32   flags, UInt32   dwBytes);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GlobalReAlloc")] private static extern IntPtr    Dummy_GlobalReAlloc(IntPtr hMem, UInt32   dwBytes, UInt32   flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GlobalFree")] private static extern IntPtr    Dummy_GlobalFree(IntPtr hMem);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HeapCreate")] private static extern IntPtr    Dummy_HeapCreate(UInt32   flOptions, UInt32   initialSize, UInt32   maximumSize);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HeapAlloc")] private static extern IntPtr    Dummy_HeapAlloc(IntPtr hHeap, UInt32   dwFlags, UInt32   dwBytes);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HeapReAlloc")] private static extern IntPtr    Dummy_HeapReAlloc(IntPtr hHeap, UInt32   dwFlags, IntPtr lpMem, UInt32   dwBytes);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HeapFree")] private static extern int       Dummy_HeapFree(IntPtr hHeap, UInt32   dwFlags, IntPtr lpMem);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HeapDestroy")] private static extern int       Dummy_HeapDestroy(IntPtr hHeap);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "UnmapViewOfFile")] private static extern int       Dummy_UnmapViewOfFile(IntPtr lpBaseAddress);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CloseHandle")] private static extern int       Dummy_CloseHandle(IntPtr hObject);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetStockObject")] private static extern IntPtr    Dummy_GetStockObject(int i);
	/// <summary>
	/// short is the type ATOM aliases, so the return matches pRegisterClassExW.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RegisterClassExW")] private static extern short     Dummy_RegisterClassExW(WNDCLASSEX* lpwcx);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "IsThemeActive")] private static extern int       Dummy_IsThemeActive();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetCurrentThreadId")] private static extern int       Dummy_GetCurrentThreadId();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "EnumThreadWindows")] private static extern int       Dummy_EnumThreadWindows(int dwThreadId, nint lpfn, nint lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetFocus")] private static extern nint      Dummy_GetFocus();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetDesktopWindow")] private static extern nint      Dummy_GetDesktopWindow();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "WindowFromPoint")] private static extern nint      Dummy_WindowFromPoint(long p);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetCaretBlinkTime")] private static extern uint      Dummy_GetCaretBlinkTime();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetWindowInfo")] private static extern int       Dummy_GetWindowInfo(nint hwnd, WINDOWINFO* pwi);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DefWindowProc")] private static extern IntPtr    Dummy_DefWindowProc(HWND hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DefWindowProcW")] private static extern IntPtr    Dummy_DefWindowProcW(HWND hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetConversionStatus")] private static extern BOOL      Dummy_ImmGetConversionStatus(HIMC hIMC, INT* conversion, INT* sentence);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetConversionStatus")] private static extern BOOL      Dummy_ImmSetConversionStatus(HIMC hIMC, INT conversion, INT sentence);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmCreateContext")] private static extern HIMC      Dummy_ImmCreateContext();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmDestroyContext")] private static extern BOOL      Dummy_ImmDestroyContext(HIMC hIMC);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetContext")] private static extern HIMC      Dummy_ImmGetContext(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmReleaseContext")] private static extern BOOL      Dummy_ImmReleaseContext(HWND hWnd, HIMC hIMC);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmAssociateContext")] private static extern HIMC      Dummy_ImmAssociateContext(HWND hWnd, HIMC hIMC);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetOpenStatus")] private static extern BOOL      Dummy_ImmSetOpenStatus(HIMC hIMC, BOOL open);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetOpenStatus")] private static extern BOOL      Dummy_ImmGetOpenStatus(HIMC hIMC);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmNotifyIME")] private static extern BOOL      Dummy_ImmNotifyIME(HIMC hIMC, INT dwAction, INT dwIndex, INT dwValue);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetProperty")] private static extern INT       Dummy_ImmGetProperty(HKL hkl, INT flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetCompositionStringW")] private static extern LONG      Dummy_ImmGetCompositionStringW(HIMC hIMC, INT dwIndex, void* lpBuf, INT dwBufLen);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetCompositionString")] private static extern LONG      Dummy_ImmGetCompositionString(HIMC hIMC, INT dwIndex, void* lpBuf, INT dwBufLen);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetCompositionFontW")] private static extern BOOL      Dummy_ImmSetCompositionFontW(HIMC hIMC, void* lf);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetCompositionFont")] private static extern BOOL      Dummy_ImmSetCompositionFont(HIMC hIMC, void* lf);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmConfigureIMEW")] private static extern BOOL      Dummy_ImmConfigureIMEW(HKL hkl, HWND hwnd, INT dwData, void* registerWord);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetCompositionWindow")] private static extern BOOL      Dummy_ImmSetCompositionWindow(HIMC hIMC, void* compform);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmSetCandidateWindow")] private static extern BOOL      Dummy_ImmSetCandidateWindow(HIMC hIMC, void* candform);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ImmGetDefaultIMEWnd")] private static extern HWND      Dummy_ImmGetDefaultIMEWnd(HWND hwnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "CreateCaret")] private static extern BOOL      Dummy_CreateCaret(HWND hWnd, HBITMAP hBitmap, INT width, INT height);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ShowCaret")] private static extern BOOL      Dummy_ShowCaret(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "HideCaret")] private static extern BOOL      Dummy_HideCaret(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "DestroyCaret")] private static extern BOOL      Dummy_DestroyCaret();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetCaretPos")] private static extern BOOL      Dummy_SetCaretPos(INT x, INT y);
	/// <summary>
	/// IntPtr* carries either the address of the output buffer or the slot that receives a
	/// system-allocated one.
	/// </summary>
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "FormatMessageW")] private static extern DWORD     Dummy_FormatMessageW(INT dwFlags, LPCVOID lpSource, INT dwMessageId, INT dwLanguageId, IntPtr* lpBuffer, INT nSize, IntPtr Arguments);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "FindWindow")] private static extern HWND      Dummy_FindWindow(void* lpClassName, void* lpWindowName);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "EnumChildWindows")] private static extern BOOL      Dummy_EnumChildWindows(HWND window, nint callback, nint lParam);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "AddClipboardFormatListener")] private static extern BOOL      Dummy_AddClipboardFormatListener(HWND hwnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "FindFirstFile")] private static extern HANDLE    Dummy_FindFirstFile(char* lpFilename, IntPtr findData);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "FindNextFile")] private static extern BOOL      Dummy_FindNextFile(HANDLE findHandle, IntPtr findData);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "FindClose")] private static extern BOOL      Dummy_FindClose(HANDLE findHandle);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "TF_CreateThreadMgr")] private static extern int       Dummy_TF_CreateThreadMgr(void* threadMgr);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetMessageTime")] private static extern LONG      Dummy_GetMessageTime();
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetClientRect")] private static extern BOOL      Dummy_GetClientRect(HWND hWnd, RECT* lpRect);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "TrackPopupMenuEx")] private static extern UINT      Dummy_TrackPopupMenuEx(HMENU hmenu, UINT fuFlags, INT x, INT y, HWND hwnd, IntPtr lptpm);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "AdjustWindowRectEx")] private static extern UINT      Dummy_AdjustWindowRectEx(RECT* lpRect, DWORD dwStyle, UINT bMenu, DWORD dwExStyle);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "RedrawWindow")] private static extern BOOL      Dummy_RedrawWindow(HWND hWnd, RECT* lprcUpdate, HRGN hrgnUpdate, UINT flags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "InvalidateRect")] private static extern BOOL      Dummy_InvalidateRect(HWND hWnd, RECT* lpRect, BOOL bErase);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "UnhookWindowsHookEx")] private static extern BOOL      Dummy_UnhookWindowsHookEx(HWND hWnd);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SHGetFileInfo")] private static extern DWORD_PTR Dummy_SHGetFileInfo(void* pszPath, DWORD dwFileAttributes, SHFILEINFOA* psfi, UINT cbFileInfo, UINT uFlags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SHGetFileInfoW")] private static extern DWORD_PTR Dummy_SHGetFileInfoW(void* pszPath, DWORD dwFileAttributes, SHFILEINFOW* psfi, UINT cbFileInfo, UINT uFlags);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "ScreenToClient")] private static extern BOOL      Dummy_ScreenToClient(HWND hWnd, POINT* lpPoint);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "SetCursorPos")] private static extern BOOL      Dummy_SetCursorPos(INT x, INT y);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "MessageBeep")] private static extern BOOL      Dummy_MessageBeep(int type);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "QueryPerformanceCounter")] private static extern BOOL      Dummy_QueryPerformanceCounter(IntPtr lpPerformanceCount);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "QueryPerformanceFrequency")] private static extern BOOL      Dummy_QueryPerformanceFrequency(IntPtr lpFrequency);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetShortPathNameW")] private static extern DWORD     Dummy_GetShortPathNameW(LPWSTR lpszLongPath, LPWSTR lpszShortPath, DWORD cchBuffer);
	[DllImport("CynoNor.Xpf.WinApiShim.Native", EntryPoint = "GetShortPathNameA")] private static extern DWORD     Dummy_GetShortPathNameA(LPSTR lpszLongPath, LPSTR lpszShortPath, DWORD cchBuffer);

	/// <summary>
	/// UnmanagedCallersOnly makes the method callable only through a native function pointer, taken
	/// with &amp;Proxy_GetDC, and never directly from C#. Its parameters and return must be
	/// blittable, which the IntPtr and integer aliases are.
	/// </summary>
	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static IntPtr Proxy_GetDC(HWND hWnd)
	{
		// The string is built only when a log exists, so with tracing off the cost is one HasValue
		// check. IntPtr prints in decimal, so handle 0x1234 logs as APISHIM::GetDC(4660).
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetDC("+ hWnd + ")");
		try
		{
			// The whole result comes from EmulatedApi.GetDC, so the handle the native caller sees
			// is whatever that emulation issues.
			var result = EmulatedApi.GetDC(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			// The when filter reads EmulatedApi.Log again. With a log, the exception is traced
			// here; without one, this catch never matches and the exception propagates untouched.
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetDC exception:" + e);
			// throw; keeps the original stack trace. An exception cannot pass out of an
			// UnmanagedCallersOnly method to its native caller, and the runtime ends the process,
			// so this line is the last record of the failure.
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_GetSysColor(INT nIndex)
	{
		// nIndex logs in decimal, for example APISHIM::GetSysColor(5).
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetSysColor("+ nIndex + ")");
		try
		{
			// In Win32 the INT is a colour laid out as 0x00BBGGRR, so pure blue comes back as
			// 16711680. It is returned without conversion.
			var result = EmulatedApi.GetSysColor(nIndex);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetSysColor exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static UINT Proxy_GetDoubleClickTime()
	{
		// With no parameters, the concatenation leaves just the parentheses:
		// APISHIM::GetDoubleClickTime().
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetDoubleClickTime("+ ")");
		try
		{
			// The UINT is a time in milliseconds in Win32 terms and goes back as is.
			var result = EmulatedApi.GetDoubleClickTime();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetDoubleClickTime exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_GetWindowPlacement(HWND hWnd, nint lpwndpl)
	{
		// lpwndpl logs as an address, not as the placement record it points to.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowPlacement("+ hWnd + ", " + lpwndpl + ")");
		try
		{
			// EmulatedApi reads or fills the record at lpwndpl; the proxy never dereferences it.
			var result = EmulatedApi.GetWindowPlacement(hWnd, lpwndpl);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowPlacement exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_SetWindowPlacement(HWND hWnd, nint lpwndpl)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowPlacement("+ hWnd + ", " + lpwndpl + ")");
		try
		{
			// The record at lpwndpl is input to this call, and only EmulatedApi reads it.
			var result = EmulatedApi.SetWindowPlacement(hWnd, lpwndpl);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowPlacement exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_IsWindowEnabled(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindowEnabled("+ hWnd + ")");
		try
		{
			// The BOOL crosses back as a raw Int32, so EmulatedApi decides whether true is 1 or
			// some other nonzero value.
			var result = EmulatedApi.IsWindowEnabled(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindowEnabled exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_IsWindowVisible(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindowVisible("+ hWnd + ")");
		try
		{
			// A zero result tells the native caller the window is hidden; every other value means
			// visible.
			var result = EmulatedApi.IsWindowVisible(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindowVisible exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HRGN Proxy_CreateRectRgn(INT x1, INT y1, INT x2, INT y2)
	{
		// The four coordinates log in call order, for example APISHIM::CreateRectRgn(0, 0, 640,
		// 480).
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CreateRectRgn("+ x1 + ", " + y1 + ", " + x2 + ", " + y2 + ")");
		try
		{
			// The handle returned is whatever region handle EmulatedApi issues, and native code
			// later hands it to DeleteObject or SetWindowRgn.
			var result = EmulatedApi.CreateRectRgn(x1, y1, x2, y2);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CreateRectRgn exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_DeleteObject(HGDIOBJ obj)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DeleteObject("+ obj + ")");
		try
		{
			// Any GDI handle type arrives here as one IntPtr, so EmulatedApi must tell regions,
			// DCs and other objects apart by value.
			var result = EmulatedApi.DeleteObject(obj);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DeleteObject exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_SetWindowRgn(HWND hWnd, HRGN hRgn, BOOL bRedraw)
	{
		// bRedraw logs as the integer the caller passed, usually 1 or 0, because BOOL is Int32.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowRgn("+ hWnd + ", " + hRgn + ", " + bRedraw + ")");
		try
		{
			var result = EmulatedApi.SetWindowRgn(hWnd, hRgn, bRedraw);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowRgn exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_GetDeviceCaps(HDC hdc, INT nIndex)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetDeviceCaps("+ hdc + ", " + nIndex + ")");
		try
		{
			// nIndex is forwarded as given, so EmulatedApi sees the same capability index the
			// native caller used.
			var result = EmulatedApi.GetDeviceCaps(hdc, nIndex);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetDeviceCaps exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_ReleaseDC(HWND hWnd, HDC hDC)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ReleaseDC("+ hWnd + ", " + hDC + ")");
		try
		{
			// In Win32 a result of 1 means the DC was released and 0 means it was not.
			var result = EmulatedApi.ReleaseDC(hWnd, hDC);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ReleaseDC exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG Proxy_GetWindowLong(HWND hWnd, INT nIndex)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLong("+ hWnd + ", " + nIndex + ")");
		try
		{
			// The result is 32 bits; a native caller needing pointer-sized slot values goes
			// through GetWindowLongPtr.
			var result = EmulatedApi.GetWindowLong(hWnd, nIndex);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLong exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG Proxy_SetWindowLong(HWND hWnd, INT nIndex, LONG newVal)
	{
		// Negative indexes select standard slots in Win32, for example -16 for the style, and they
		// log with their sign.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLong("+ hWnd + ", " + nIndex + ", " + newVal + ")");
		try
		{
			// The result is the value the slot held before this call.
			var result = EmulatedApi.SetWindowLong(hWnd, nIndex, newVal);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLong exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG_PTR Proxy_GetWindowLongPtr(HWND hWnd, INT nIndex)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLongPtr("+ hWnd + ", " + nIndex + ")");
		try
		{
			// On a 64-bit process the full 8-byte slot value passes back in the IntPtr.
			var result = EmulatedApi.GetWindowLongPtr(hWnd, nIndex);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLongPtr exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG_PTR Proxy_GetWindowLongPtrW(HWND hWnd, INT nIndex)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLongPtrW("+ hWnd + ", " + nIndex + ")");
		try
		{
			// Routed to EmulatedApi.GetWindowLongPtrW, a separate method from the plain
			// GetWindowLongPtr.
			var result = EmulatedApi.GetWindowLongPtrW(hWnd, nIndex);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindowLongPtrW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HANDLE Proxy_BeginDeferWindowPos(INT nNumWindows)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::BeginDeferWindowPos("+ nNumWindows + ")");
		try
		{
			// The proxy keeps no record of the handle it returns; EmulatedApi must recognise it
			// again in EndDeferWindowPos.
			var result = EmulatedApi.BeginDeferWindowPos(nNumWindows);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::BeginDeferWindowPos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_EndDeferWindowPos(HANDLE hWinPosInfo)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::EndDeferWindowPos("+ hWinPosInfo + ")");
		try
		{
			// The batch identified by hWinPosInfo is applied inside EmulatedApi, and only its BOOL
			// outcome returns.
			var result = EmulatedApi.EndDeferWindowPos(hWinPosInfo);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::EndDeferWindowPos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG_PTR Proxy_SetWindowLongPtr(HWND hWnd, INT nIndex, LONG_PTR newVal)
	{
		// newVal logs in decimal, so a pointer value 0x100000000 appears as 4294967296.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLongPtr("+ hWnd + ", " + nIndex + ", " + newVal + ")");
		try
		{
			var result = EmulatedApi.SetWindowLongPtr(hWnd, nIndex, newVal);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLongPtr exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG_PTR Proxy_SetWindowLongPtrW(HWND hWnd, INT nIndex, LONG_PTR newVal)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLongPtrW("+ hWnd + ", " + nIndex + ", " + newVal + ")");
		try
		{
			// Routed to EmulatedApi.SetWindowLongPtrW, separately from the plain SetWindowLongPtr.
			var result = EmulatedApi.SetWindowLongPtrW(hWnd, nIndex, newVal);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowLongPtrW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HMENU Proxy_GetSystemMenu(HWND hWnd, BOOL bRevert)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetSystemMenu("+ hWnd + ", " + bRevert + ")");
		try
		{
			// bRevert is passed through as an Int32 flag, so EmulatedApi decides between returning
			// the menu and resetting it.
			var result = EmulatedApi.GetSystemMenu(hWnd, bRevert);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetSystemMenu exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_SetWindowPos(HWND hWnd, HWND hWndInsertAfter, INT x, INT y, INT cx, INT cy, INT uFlags)
	{
		// All seven arguments log in order. uFlags appears in decimal, so a mask of 0x0001 |
		// 0x0002 logs as 3.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowPos("+ hWnd + ", " + hWndInsertAfter + ", " + x + ", " + y + ", " + cx + ", " + cy + ", " + uFlags + ")");
		try
		{
			var result = EmulatedApi.SetWindowPos(hWnd, hWndInsertAfter, x, y, cx, cy, uFlags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowPos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_SetFocus(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetFocus("+ hWnd + ")");
		try
		{
			// In Win32 the result is the window that had focus before; here it is whatever
			// EmulatedApi.SetFocus returns, zero included.
			var result = EmulatedApi.SetFocus(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetFocus exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_SetActiveWindow(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetActiveWindow("+ hWnd + ")");
		try
		{
			// The result names the previously active window in Win32 terms and is passed back
			// untouched.
			var result = EmulatedApi.SetActiveWindow(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetActiveWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_BringWindowToTop(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::BringWindowToTop("+ hWnd + ")");
		try
		{
			// The BOOL outcome comes straight from EmulatedApi.BringWindowToTop.
			var result = EmulatedApi.BringWindowToTop(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::BringWindowToTop exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_IsWindow(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindow("+ hWnd + ")");
		try
		{
			// A zero handle reaches EmulatedApi unfiltered; the proxy does no validation of its
			// own.
			var result = EmulatedApi.IsWindow(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::IsWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_IsChild(HWND hWndParent, HWND hwnd)
	{
		// The parent logs first, then the candidate child, matching the order of the call.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::IsChild("+ hWndParent + ", " + hwnd + ")");
		try
		{
			var result = EmulatedApi.IsChild(hWndParent, hwnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::IsChild exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ReleaseCapture()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ReleaseCapture("+ ")");
		try
		{
			// Takes no arguments, so the only thing traced is the call itself.
			var result = EmulatedApi.ReleaseCapture();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ReleaseCapture exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LRESULT Proxy_SendMessage(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam)
	{
		// uMsg logs in decimal, so 0x0010 appears as 16. wParam and lParam log as numbers even
		// when they carry pointers.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SendMessage("+ hWnd + ", " + uMsg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// The call runs synchronously on the calling thread, and the result is the LRESULT
			// EmulatedApi produces for this message.
			var result = EmulatedApi.SendMessage(hWnd, uMsg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SendMessage exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LRESULT Proxy_SendMessageW(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SendMessageW("+ hWnd + ", " + uMsg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// The W variant goes to EmulatedApi.SendMessageW, so wide-string messages can be
			// handled separately from the plain form.
			var result = EmulatedApi.SendMessageW(hWnd, uMsg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SendMessageW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_PostMessage(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::PostMessage("+ hWnd + ", " + uMsg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// Only a BOOL comes back; any reply the message produces is not returned through this
			// call.
			var result = EmulatedApi.PostMessage(hWnd, uMsg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::PostMessage exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_PostMessageW(HWND hWnd, INT uMsg, WPARAM wParam, LPARAM lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::PostMessageW("+ hWnd + ", " + uMsg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// Traced and forwarded like PostMessage but routed to EmulatedApi.PostMessageW.
			var result = EmulatedApi.PostMessageW(hWnd, uMsg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::PostMessageW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_UnregisterClass(LPCTSTR lpClassName, HINSTANCE hInstance)
	{
		// lpClassName logs as a number. In Win32 it may be a string address or a class atom in the
		// low 16 bits, and the log does not tell them apart.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::UnregisterClass("+ lpClassName + ", " + hInstance + ")");
		try
		{
			var result = EmulatedApi.UnregisterClass(lpClassName, hInstance);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::UnregisterClass exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HDC Proxy_CreateCompatibleDC(HDC hdc)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CreateCompatibleDC("+ hdc + ")");
		try
		{
			// A zero hdc in Win32 asks for a DC compatible with the screen, and the proxy passes
			// zero through as is.
			var result = EmulatedApi.CreateCompatibleDC(hdc);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CreateCompatibleDC exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_DestroyWindow(HWND hwnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DestroyWindow("+ hwnd + ")");
		try
		{
			// The BOOL tells the native caller whether EmulatedApi destroyed the window.
			var result = EmulatedApi.DestroyWindow(hwnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DestroyWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_DeleteDC(HDC hdc)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DeleteDC("+ hdc + ")");
		try
		{
			// Meant for DCs from CreateCompatibleDC; the proxy itself does not check where hdc
			// came from.
			var result = EmulatedApi.DeleteDC(hdc);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DeleteDC exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_GetActiveWindow()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetActiveWindow("+ ")");
		try
		{
			// A zero result means no active window in Win32 terms.
			var result = EmulatedApi.GetActiveWindow();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetActiveWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_GetSystemMetrics(INT index)
	{
		// index selects one metric, and the INT result comes back without any DPI scaling by the
		// proxy.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetSystemMetrics("+ index + ")");
		try
		{
			var result = EmulatedApi.GetSystemMetrics(index);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetSystemMetrics exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_SetForegroundWindow(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetForegroundWindow("+ hWnd + ")");
		try
		{
			// The BOOL outcome is EmulatedApi's alone; the proxy adds no foreground rules.
			var result = EmulatedApi.SetForegroundWindow(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetForegroundWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_GetTopWindow(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetTopWindow("+ hWnd + ")");
		try
		{
			// A zero hWnd in Win32 asks about the top-level windows rather than the children of
			// one window.
			var result = EmulatedApi.GetTopWindow(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetTopWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_GetWindow(HWND hWnd, UINT uCmd)
	{
		// uCmd is a relationship code in Win32, such as next sibling or owner, and logs as an
		// unsigned number.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindow("+ hWnd + ", " + uCmd + ")");
		try
		{
			var result = EmulatedApi.GetWindow(hWnd, uCmd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_EnableMenuItem(HMENU hMenu, INT uIDEnableItem, INT uEnable)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::EnableMenuItem("+ hMenu + ", " + uIDEnableItem + ", " + uEnable + ")");
		try
		{
			// In Win32 the result is the item's previous state, or -1 when the item does not
			// exist, so it is not a plain success flag.
			var result = EmulatedApi.EnableMenuItem(hMenu, uIDEnableItem, uEnable);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::EnableMenuItem exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HMONITOR Proxy_MonitorFromPoint(long point, DWORD dwFlags)
	{
		// point logs as the packed 64-bit number, so (100, 200) appears as 858993459300.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromPoint("+ point + ", " + dwFlags + ")");
		try
		{
			var result = EmulatedApi.MonitorFromPoint(point, dwFlags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromPoint exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HMONITOR Proxy_MonitorFromRect(nint lprc, DWORD dwFlags)
	{
		// lprc logs as an address, so the trace shows where the rectangle lives but not its edges.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromRect("+ lprc + ", " + dwFlags + ")");
		try
		{
			var result = EmulatedApi.MonitorFromRect(lprc, dwFlags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromRect exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HMONITOR Proxy_MonitorFromWindow(IntPtr handle, DWORD flags)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromWindow("+ handle + ", " + flags + ")");
		try
		{
			// flags picks what EmulatedApi returns when the window is on no monitor.
			var result = EmulatedApi.MonitorFromWindow(handle, flags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::MonitorFromWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_GetMonitorInfo(HMONITOR hMonitor, nint lpmi)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetMonitorInfo("+ hMonitor + ", " + lpmi + ")");
		try
		{
			// The monitor record is filled at lpmi by EmulatedApi; the proxy forwards only the
			// address.
			var result = EmulatedApi.GetMonitorInfo(hMonitor, lpmi);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetMonitorInfo exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_EnumDisplayMonitors(HDC hdc, nint lprcClip, nint lpfnEnum, IntPtr data)
	{
		// lpfnEnum logs as a code address, and data as the number the caller supplied.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::EnumDisplayMonitors("+ hdc + ", " + lprcClip + ", " + lpfnEnum + ", " + data + ")");
		try
		{
			// The proxy never calls lpfnEnum itself. Any callbacks happen inside EmulatedApi,
			// which receives data unchanged for them.
			var result = EmulatedApi.EnumDisplayMonitors(hdc, lprcClip, lpfnEnum, data);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::EnumDisplayMonitors exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_GetMessagePos()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetMessagePos("+ ")");
		try
		{
			// The packed INT comes back unsplit; callers extract x and y as signed 16-bit halves,
			// so negative coordinates on a left monitor survive.
			var result = EmulatedApi.GetMessagePos();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetMessagePos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_GetCapture()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetCapture("+ ")");
		try
		{
			// A zero result means no window has captured the mouse.
			var result = EmulatedApi.GetCapture();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetCapture exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static short Proxy_GetKeyState(INT vKey)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetKeyState("+ vKey + ")");
		try
		{
			// -32768 (top bit only) means down and not toggled, and -32767 means down and toggled.
			var result = EmulatedApi.GetKeyState(vKey);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetKeyState exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_SetWindowsHookEx(INT idHook, nint lpfn, nint hMod, DWORD dwThreadId)
	{
		// lpfn and hMod log as addresses and dwThreadId as an unsigned number.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowsHookEx("+ idHook + ", " + lpfn + ", " + hMod + ", " + dwThreadId + ")");
		try
		{
			// The handle returned is the one native code later gives UnhookWindowsHookEx; zero
			// signals failure in Win32.
			var result = EmulatedApi.SetWindowsHookEx(idHook, lpfn, hMod, dwThreadId);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetWindowsHookEx exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_OffsetRect(IntPtr lprc, int x, int y)
	{
		// lprc logs as an address; x and y are the signed shift amounts.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::OffsetRect("+ lprc + ", " + x + ", " + y + ")");
		try
		{
			// In Win32 the rectangle moves in place, so (10, 10, 50, 50) offset by (5, -3) becomes
			// (15, 7, 55, 47).
			var result = EmulatedApi.OffsetRect(lprc, x, y);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::OffsetRect exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_GetDpiForWindow(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetDpiForWindow("+ hWnd + ")");
		try
		{
			// The INT result uses 96 as 100% scale, so 120 means 125%.
			var result = EmulatedApi.GetDpiForWindow(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetDpiForWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static IntPtr Proxy_CreateRoundRectRgn(INT x1, INT y1, INT x2, INT y2, INT cx, INT cy)
	{
		// The six values log in call order, with the corner ellipse size last.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CreateRoundRectRgn("+ x1 + ", " + y1 + ", " + x2 + ", " + y2 + ", " + cx + ", " + cy + ")");
		try
		{
			var result = EmulatedApi.CreateRoundRectRgn(x1, y1, x2, y2, cx, cy);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CreateRoundRectRgn exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_GetMapMode(HDC hdc)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetMapMode("+ hdc + ")");
		try
		{
			// The mapping mode comes back as the small integer code EmulatedApi keeps for that DC.
			var result = EmulatedApi.GetMapMode(hdc);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetMapMode exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_SetMapMode(HDC hdc, INT fnMapMode)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetMapMode("+ hdc + ", " + fnMapMode + ")");
		try
		{
			// Returns the previous mode so a native caller can restore it, or zero on failure.
			var result = EmulatedApi.SetMapMode(hdc, fnMapMode);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetMapMode exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_MapViewOfFile(HANDLE hFileMappingObject, DWORD dwDesiredAccess, DWORD dwFileOffsetHigh, DWORD dwFileOffsetLow, nint dwNumberOfBytesToMap)
	{
		// The two offset halves log separately, so an offset of 4294967296 appears as high 1 and
		// low 0.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::MapViewOfFile("+ hFileMappingObject + ", " + dwDesiredAccess + ", " + dwFileOffsetHigh + ", " + dwFileOffsetLow + ", " + dwNumberOfBytesToMap + ")");
		try
		{
			// The returned address is what UnmapViewOfFile later receives; zero means the view was
			// not mapped.
			var result = EmulatedApi.MapViewOfFile(hFileMappingObject, dwDesiredAccess, dwFileOffsetHigh, dwFileOffsetLow, dwNumberOfBytesToMap);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::MapViewOfFile exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static void Proxy_RtlMoveMemory(IntPtr destination, IntPtr source, UInt32 length)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::RtlMoveMemory("+ destination + ", " + source + ", " + length + ")");
		try
		{
			// There is no return value, so the try block holds only the call, and on success the
			// proxy simply returns.
			EmulatedApi.RtlMoveMemory(destination, source, length);
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::RtlMoveMemory exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static void Proxy_RtlZeroMemory(IntPtr destination, UInt32 length)
	{
		// Logs the start address and byte count; the clearing happens inside EmulatedApi.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::RtlZeroMemory("+ destination + ", " + length + ")");
		try
		{
			// A length of zero is forwarded as is; the proxy adds no bounds check of its own.
			EmulatedApi.RtlZeroMemory(destination, length);
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::RtlZeroMemory exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static void Proxy_CopyMemory(IntPtr destination, IntPtr source, UInt32 length)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CopyMemory("+ destination + ", " + source + ", " + length + ")");
		try
		{
			// Forwarded like RtlMoveMemory; any overlap guarantee rests entirely on
			// EmulatedApi.CopyMemory.
			EmulatedApi.CopyMemory(destination, source, length);
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CopyMemory exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GlobalAlloc(UInt32 flags, UInt32 dwBytes)
	{
		// flags and dwBytes log unsigned, so a request for 4 KiB appears as 4096.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalAlloc("+ flags + ", " + dwBytes + ")");
		try
		{
			// A zero result means the allocation failed in Win32 terms.
			var result = EmulatedApi.GlobalAlloc(flags, dwBytes);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalAlloc exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GlobalReAlloc(IntPtr hMem, UInt32 dwBytes, UInt32 flags)
	{
		// Arguments log in the call's handle, size, flags order, unlike GlobalAlloc's flags-first
		// order.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalReAlloc("+ hMem + ", " + dwBytes + ", " + flags + ")");
		try
		{
			var result = EmulatedApi.GlobalReAlloc(hMem, dwBytes, flags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalReAlloc exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GlobalFree(IntPtr hMem)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalFree("+ hMem + ")");
		try
		{
			// In Win32 a zero result means success and the handle itself comes back on failure,
			// the reverse of most calls here.
			var result = EmulatedApi.GlobalFree(hMem);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GlobalFree exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static IntPtr Proxy_HeapCreate(UInt32 flOptions, UInt32 initialSize, UInt32 maximumSize)
	{
		// A maximumSize of zero in Win32 asks for a heap that can grow.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HeapCreate("+ flOptions + ", " + initialSize + ", " + maximumSize + ")");
		try
		{
			// The heap handle returned is the first argument for every later HeapAlloc,
			// HeapReAlloc, HeapFree and HeapDestroy on that heap.
			var result = EmulatedApi.HeapCreate(flOptions, initialSize, maximumSize);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HeapCreate exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static IntPtr Proxy_HeapAlloc(IntPtr hHeap, UInt32 dwFlags, UInt32 dwBytes)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HeapAlloc("+ hHeap + ", " + dwFlags + ", " + dwBytes + ")");
		try
		{
			// The block comes from the heap named by hHeap, and zero means failure unless the
			// flags ask for an exception.
			var result = EmulatedApi.HeapAlloc(hHeap, dwFlags, dwBytes);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HeapAlloc exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static IntPtr Proxy_HeapReAlloc(IntPtr hHeap, UInt32 dwFlags, IntPtr lpMem, UInt32 dwBytes)
	{
		// The result may be a new address, after which lpMem must not be used again.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HeapReAlloc("+ hHeap + ", " + dwFlags + ", " + lpMem + ", " + dwBytes + ")");
		try
		{
			var result = EmulatedApi.HeapReAlloc(hHeap, dwFlags, lpMem, dwBytes);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HeapReAlloc exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_HeapFree(IntPtr hHeap, UInt32 dwFlags, IntPtr lpMem)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HeapFree("+ hHeap + ", " + dwFlags + ", " + lpMem + ")");
		try
		{
			// The int result is a BOOL-style flag, nonzero on success.
			var result = EmulatedApi.HeapFree(hHeap, dwFlags, lpMem);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HeapFree exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_HeapDestroy(IntPtr hHeap)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HeapDestroy("+ hHeap + ")");
		try
		{
			// Every block still held by hHeap goes with it, so earlier HeapAlloc addresses become
			// invalid.
			var result = EmulatedApi.HeapDestroy(hHeap);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HeapDestroy exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_UnmapViewOfFile(IntPtr lpBaseAddress)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::UnmapViewOfFile("+ lpBaseAddress + ")");
		try
		{
			// lpBaseAddress must be the address MapViewOfFile returned, not an address inside the
			// view.
			var result = EmulatedApi.UnmapViewOfFile(lpBaseAddress);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::UnmapViewOfFile exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static int Proxy_CloseHandle(IntPtr hObject)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CloseHandle("+ hObject + ")");
		try
		{
			// hObject may be any kernel handle, including a mapping from CreateFileMapping.
			var result = EmulatedApi.CloseHandle(hObject);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CloseHandle exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GetStockObject(int i)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetStockObject("+ i + ")");
		try
		{
			// i selects the stock object, and the handle returned is owned by the system.
			var result = EmulatedApi.GetStockObject(i);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetStockObject exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_IsThemeActive()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::IsThemeActive("+ ")");
		try
		{
			// Takes no arguments; the theme state reported is whatever EmulatedApi decides.
			var result = EmulatedApi.IsThemeActive();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::IsThemeActive exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_GetCurrentThreadId()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetCurrentThreadId("+ ")");
		try
		{
			// The id is whatever EmulatedApi reports; the proxy does not ask the operating system
			// itself.
			var result = EmulatedApi.GetCurrentThreadId();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetCurrentThreadId exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_EnumThreadWindows(int dwThreadId, nint lpfn, nint lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::EnumThreadWindows("+ dwThreadId + ", " + lpfn + ", " + lParam + ")");
		try
		{
			// lpfn is passed on as a raw address, and lParam reaches EmulatedApi unchanged for its
			// callbacks.
			var result = EmulatedApi.EnumThreadWindows(dwThreadId, lpfn, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::EnumThreadWindows exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GetFocus()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetFocus("+ ")");
		try
		{
			// A zero result means no window on this thread has focus.
			var result = EmulatedApi.GetFocus();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetFocus exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_GetDesktopWindow()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetDesktopWindow("+ ")");
		try
		{
			// The desktop handle returned is EmulatedApi's own value for that window.
			var result = EmulatedApi.GetDesktopWindow();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetDesktopWindow exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_WindowFromPoint(long p)
	{
		// p logs as one packed 64-bit number, like the point in MonitorFromPoint.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::WindowFromPoint("+ p + ")");
		try
		{
			var result = EmulatedApi.WindowFromPoint(p);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::WindowFromPoint exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static UINT Proxy_GetCaretBlinkTime()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetCaretBlinkTime("+ ")");
		try
		{
			// In Win32 the blink time is in milliseconds, and the value is returned unchanged.
			var result = EmulatedApi.GetCaretBlinkTime();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetCaretBlinkTime exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_DefWindowProc(HWND hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
	{
		// msg is a UInt32 here, so it logs unsigned, unlike the INT message id in SendMessage.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DefWindowProc("+ hWnd + ", " + msg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// Native window procedures reach this for messages they do not handle themselves, so
			// its LRESULT ends their processing.
			var result = EmulatedApi.DefWindowProc(hWnd, msg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DefWindowProc exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static nint Proxy_DefWindowProcW(HWND hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DefWindowProcW("+ hWnd + ", " + msg + ", " + wParam + ", " + lParam + ")");
		try
		{
			// The W form goes to EmulatedApi.DefWindowProcW, separately from the plain form.
			var result = EmulatedApi.DefWindowProcW(hWnd, msg, wParam, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DefWindowProcW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmSetConversionStatus(HIMC hIMC, INT conversion, INT sentence)
	{
		// conversion and sentence are mode bit sets that log in decimal.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmSetConversionStatus("+ hIMC + ", " + conversion + ", " + sentence + ")");
		try
		{
			var result = EmulatedApi.ImmSetConversionStatus(hIMC, conversion, sentence);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmSetConversionStatus exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HIMC Proxy_ImmCreateContext()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmCreateContext("+ ")");
		try
		{
			// The context returned is later ended through ImmDestroyContext, not
			// ImmReleaseContext.
			var result = EmulatedApi.ImmCreateContext();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmCreateContext exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmDestroyContext(HIMC hIMC)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmDestroyContext("+ hIMC + ")");
		try
		{
			// The BOOL reports whether EmulatedApi accepted hIMC for destruction.
			var result = EmulatedApi.ImmDestroyContext(hIMC);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmDestroyContext exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HIMC Proxy_ImmGetContext(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetContext("+ hWnd + ")");
		try
		{
			// The context returned here goes back through ImmReleaseContext with the same window.
			var result = EmulatedApi.ImmGetContext(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetContext exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmReleaseContext(HWND hWnd, HIMC hIMC)
	{
		// The window logs first, then the context being released.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmReleaseContext("+ hWnd + ", " + hIMC + ")");
		try
		{
			var result = EmulatedApi.ImmReleaseContext(hWnd, hIMC);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmReleaseContext exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HIMC Proxy_ImmAssociateContext(HWND hWnd, HIMC hIMC)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmAssociateContext("+ hWnd + ", " + hIMC + ")");
		try
		{
			// The result is the context the window held before, which native code can associate
			// again later.
			var result = EmulatedApi.ImmAssociateContext(hWnd, hIMC);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmAssociateContext exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmSetOpenStatus(HIMC hIMC, BOOL open)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmSetOpenStatus("+ hIMC + ", " + open + ")");
		try
		{
			// open is a BOOL flag, so the trace shows it as 1 or 0.
			var result = EmulatedApi.ImmSetOpenStatus(hIMC, open);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmSetOpenStatus exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmGetOpenStatus(HIMC hIMC)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetOpenStatus("+ hIMC + ")");
		try
		{
			// Returns whether the input method is open for hIMC, as a raw Int32.
			var result = EmulatedApi.ImmGetOpenStatus(hIMC);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetOpenStatus exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ImmNotifyIME(HIMC hIMC, INT dwAction, INT dwIndex, INT dwValue)
	{
		// dwAction, dwIndex and dwValue log as signed integers in call order.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmNotifyIME("+ hIMC + ", " + dwAction + ", " + dwIndex + ", " + dwValue + ")");
		try
		{
			var result = EmulatedApi.ImmNotifyIME(hIMC, dwAction, dwIndex, dwValue);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmNotifyIME exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static INT Proxy_ImmGetProperty(HKL hkl, INT flags)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetProperty("+ hkl + ", " + flags + ")");
		try
		{
			// flags selects which property EmulatedApi reports for the keyboard layout hkl.
			var result = EmulatedApi.ImmGetProperty(hkl, flags);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetProperty exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static HWND Proxy_ImmGetDefaultIMEWnd(HWND hwnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetDefaultIMEWnd("+ hwnd + ")");
		try
		{
			// The default input method window is whatever handle EmulatedApi returns.
			var result = EmulatedApi.ImmGetDefaultIMEWnd(hwnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ImmGetDefaultIMEWnd exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_CreateCaret(HWND hWnd, HBITMAP hBitmap, INT width, INT height)
	{
		// hBitmap logs as a number; in Win32, zero asks for a solid caret of width by height.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::CreateCaret("+ hWnd + ", " + hBitmap + ", " + width + ", " + height + ")");
		try
		{
			var result = EmulatedApi.CreateCaret(hWnd, hBitmap, width, height);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::CreateCaret exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_ShowCaret(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::ShowCaret("+ hWnd + ")");
		try
		{
			// Calls to ShowCaret and HideCaret are cumulative in Win32, so one hide needs one show
			// to undo it.
			var result = EmulatedApi.ShowCaret(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::ShowCaret exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_HideCaret(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::HideCaret("+ hWnd + ")");
		try
		{
			// Forwarded unchanged; any nesting count is kept inside EmulatedApi.
			var result = EmulatedApi.HideCaret(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::HideCaret exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_DestroyCaret()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::DestroyCaret("+ ")");
		try
		{
			// Takes no window argument because the caret belongs to the calling thread.
			var result = EmulatedApi.DestroyCaret();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::DestroyCaret exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_SetCaretPos(INT x, INT y)
	{
		// x and y are client coordinates of the window that owns the caret.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetCaretPos("+ x + ", " + y + ")");
		try
		{
			var result = EmulatedApi.SetCaretPos(x, y);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetCaretPos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_EnumChildWindows(HWND window, nint callback, nint lParam)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::EnumChildWindows("+ window + ", " + callback + ", " + lParam + ")");
		try
		{
			// callback is forwarded as a raw code address, and the proxy never invokes it.
			var result = EmulatedApi.EnumChildWindows(window, callback, lParam);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::EnumChildWindows exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_AddClipboardFormatListener(HWND hwnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::AddClipboardFormatListener("+ hwnd + ")");
		try
		{
			// Only the window handle is traced; clipboard notifications are EmulatedApi's concern.
			var result = EmulatedApi.AddClipboardFormatListener(hwnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::AddClipboardFormatListener exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_FindNextFile(HANDLE findHandle, IntPtr findData)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::FindNextFile("+ findHandle + ", " + findData + ")");
		try
		{
			// findData is the address of the record EmulatedApi fills for the next match.
			var result = EmulatedApi.FindNextFile(findHandle, findData);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::FindNextFile exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_FindClose(HANDLE findHandle)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::FindClose("+ findHandle + ")");
		try
		{
			// The search handle must be one that FindFirstFile produced.
			var result = EmulatedApi.FindClose(findHandle);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::FindClose exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static LONG Proxy_GetMessageTime()
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetMessageTime("+ ")");
		try
		{
			// In Win32 this is milliseconds since system start as a signed LONG. The value wraps,
			// so callers compare times by subtraction.
			var result = EmulatedApi.GetMessageTime();
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetMessageTime exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static UINT Proxy_TrackPopupMenuEx(HMENU hmenu, UINT fuFlags, INT x, INT y, HWND hwnd, IntPtr lptpm)
	{
		// The six arguments log in call order, with lptpm as an address.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::TrackPopupMenuEx("+ hmenu + ", " + fuFlags + ", " + x + ", " + y + ", " + hwnd + ", " + lptpm + ")");
		try
		{
			// With the return-command flag in fuFlags, the UINT is the chosen item id, or zero if
			// nothing was chosen.
			var result = EmulatedApi.TrackPopupMenuEx(hmenu, fuFlags, x, y, hwnd, lptpm);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::TrackPopupMenuEx exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_UnhookWindowsHookEx(HWND hWnd)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::UnhookWindowsHookEx("+ hWnd + ")");
		try
		{
			// Takes the handle value SetWindowsHookEx returned earlier.
			var result = EmulatedApi.UnhookWindowsHookEx(hWnd);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::UnhookWindowsHookEx exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_SetCursorPos(INT x, INT y)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::SetCursorPos("+ x + ", " + y + ")");
		try
		{
			// x and y are screen coordinates, passed through without clamping.
			var result = EmulatedApi.SetCursorPos(x, y);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::SetCursorPos exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_MessageBeep(int type)
	{
		// type logs in decimal and selects the sound in Win32 terms.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::MessageBeep("+ type + ")");
		try
		{
			var result = EmulatedApi.MessageBeep(type);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::MessageBeep exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_QueryPerformanceCounter(IntPtr lpPerformanceCount)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::QueryPerformanceCounter("+ lpPerformanceCount + ")");
		try
		{
			// lpPerformanceCount is the address of a 64-bit slot that EmulatedApi fills; only the
			// address is traced.
			var result = EmulatedApi.QueryPerformanceCounter(lpPerformanceCount);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::QueryPerformanceCounter exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static BOOL Proxy_QueryPerformanceFrequency(IntPtr lpFrequency)
	{
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::QueryPerformanceFrequency("+ lpFrequency + ")");
		try
		{
			// The frequency is also written through an address; it is ticks per second, used to
			// turn counter differences into time.
			var result = EmulatedApi.QueryPerformanceFrequency(lpFrequency);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::QueryPerformanceFrequency exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static DWORD Proxy_GetShortPathNameW(LPWSTR lpszLongPath, LPWSTR lpszShortPath, DWORD cchBuffer)
	{
		// Both paths log as buffer addresses, not as text.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetShortPathNameW("+ lpszLongPath + ", " + lpszShortPath + ", " + cchBuffer + ")");
		try
		{
			// cchBuffer counts characters. In Win32, when the result exceeds it, the result is the
			// size needed including the terminator.
			var result = EmulatedApi.GetShortPathNameW(lpszLongPath, lpszShortPath, cchBuffer);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetShortPathNameW exception:" + e);
			throw;
		}
	}

	[UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
	private static DWORD Proxy_GetShortPathNameA(LPSTR lpszLongPath, LPSTR lpszShortPath, DWORD cchBuffer)
	{
		// The A form takes 8-bit strings, yet the trace still shows only addresses.
		if (EmulatedApi.Log.HasValue)EmulatedApi.Log.Value.WriteLine("APISHIM::GetShortPathNameA("+ lpszLongPath + ", " + lpszShortPath + ", " + cchBuffer + ")");
		try
		{
			// Routed to EmulatedApi.GetShortPathNameA, separately from the wide form.
			var result = EmulatedApi.GetShortPathNameA(lpszLongPath, lpszShortPath, cchBuffer);
			return result;
		}
		catch (Exception e) when(EmulatedApi.Log.HasValue)
		{
			EmulatedApi.Log.Value.WriteLine("APISHIM::GetShortPathNameA exception:" + e);
			throw;
		}
	}
}
