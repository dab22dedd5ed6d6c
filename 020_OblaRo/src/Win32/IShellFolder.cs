using System.Runtime.InteropServices;
using OblaRo.Win32.Constants;

namespace OblaRo.Win32;

/// <summary>
///   The shell folder COM interface, up to the last method the file browser calls (the slots keep
///   their order).
/// </summary>
[ComImport, Guid("000214E6-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellFolder
{
	[PreserveSig]
	int ParseDisplayName(nint hwnd, nint pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out uint pchEaten, out nint ppidl, ref uint pdwAttributes);

	[PreserveSig]
	int EnumObjects(nint hwnd, ShContF grfFlags, out IEnumIDList? ppenumIDList);

	[PreserveSig]
	int BindToObject(nint pidl, nint pbc, in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);

	[PreserveSig]
	int BindToStorage(nint pidl, nint pbc, in Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object? ppv);

	[PreserveSig]
	int CompareIDs(nint lParam, nint pidl1, nint pidl2);
}
