using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace OblaRo.Win32;

/// <summary>
///   The kernel32.dll functions the Windows services call.
/// </summary>
public static class Kernel32
{
	private const string Dll = "kernel32.dll";

	[StructLayout(LayoutKind.Sequential)]
	public struct BY_HANDLE_FILE_INFORMATION
	{
		public uint FileAttributes;
		public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
		public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
		public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
		public uint VolumeSerialNumber;
		public uint FileSizeHigh;
		public uint FileSizeLow;
		public uint NumberOfLinks;
		public uint FileIndexHigh;
		public uint FileIndexLow;
	}

	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern SafeFileHandle CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
		[MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes,
		[MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
		IntPtr hTemplateFile);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, ref BY_HANDLE_FILE_INFORMATION lpFileInformation);

	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

	[DllImport(Dll)]
	public static extern uint SetThreadExecutionState(uint esFlags);
}
