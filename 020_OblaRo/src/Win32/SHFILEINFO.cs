/*
 * Unicode layout of SHGetFileInfo's result, with fixed 260- and 80-character inline string
 * buffers.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Win32;

/// <summary>
///   What SHGetFileInfo fills in.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
public struct SHFILEINFO
{
	public nint hIcon;
	public int iIcon;
	public uint dwAttributes;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
	public string szDisplayName;
	[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
	public string szTypeName;
}
