/*
 * Declares kernel32.dll imports with their structs for file identity, path forms, power state,
 * processor layout, memory and volume information. Functions marked SetLastError leave their error
 * for Marshal.GetLastWin32Error.
 */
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

	/// <summary>
	/// Sequential layout matching the native struct. Sizes and indexes are split into 32-bit
	/// halves: size = FileSizeHigh &lt;&lt; 32 | FileSizeLow.
	/// </summary>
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

	/// <summary>
	/// The .NET enums are passed as 32-bit values. On failure the handle returned is invalid.
	/// </summary>
	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern SafeFileHandle CreateFile(string lpFileName, [MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
		[MarshalAs(UnmanagedType.U4)] FileShare dwShareMode, IntPtr lpSecurityAttributes,
		[MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition, [MarshalAs(UnmanagedType.U4)] FileAttributes dwFlagsAndAttributes,
		IntPtr hTemplateFile);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetFileInformationByHandle(SafeFileHandle hFile, ref BY_HANDLE_FILE_INFORMATION lpFileInformation);

	/// <summary>
	/// Both path functions return the characters written, or 0 on failure. A buffer that is too
	/// small makes them return the length needed.
	/// </summary>
	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern uint GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern uint GetLongPathName(string lpszShortPath, StringBuilder lpszLongPath, uint cchBuffer);

	/// <summary>
	/// Returns the previous state, or 0 on failure.
	/// </summary>
	[DllImport(Dll)]
	public static extern uint SetThreadExecutionState(uint esFlags);

	public enum LOGICAL_PROCESSOR_RELATIONSHIP
	{
		RelationProcessorCore = 0,
		RelationAll = 0xffff,
	}

	/// <summary>The head of each record; Size is the record's whole length.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX
	{
		public LOGICAL_PROCESSOR_RELATIONSHIP Relationship;
		public int Size;
	}

	[StructLayout(LayoutKind.Sequential)]
	public class MEMORYSTATUSEX
	{
		/// <summary>
		/// The function requires dwLength to hold the struct's size, and the initializer sets it
		/// before any call.
		/// </summary>
		public uint dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>();
		public uint dwMemoryLoad;
		public ulong ullTotalPhys;
		public ulong ullAvailPhys;
		public ulong ullTotalPageFile;
		public ulong ullAvailPageFile;
		public ulong ullTotalVirtual;
		public ulong ullAvailVirtual;
		public ulong ullAvailExtendedVirtual;
	}

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetLogicalProcessorInformationEx(LOGICAL_PROCESSOR_RELATIONSHIP relationshipType, nint buffer, ref int returnedLength);

	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

	/// <summary>
	/// Reports the total in kilobytes.
	/// </summary>
	[DllImport(Dll, SetLastError = true)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool GetPhysicallyInstalledSystemMemory(out ulong totalMemoryInKilobytes);

	/// <summary>Gives nonzero on success.</summary>
	[DllImport(Dll, SetLastError = true, CharSet = CharSet.Unicode)]
	public static extern int GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, uint volumeNameSize,
		ref uint volumeSerialNumber, ref uint maximumComponentLength, ref uint fileSystemFlags,
		StringBuilder fileSystemNameBuffer, uint fileSystemNameSize);
}
