/*
 * Compares Windows paths case-insensitively after resolving mapped drives and UNC paths through
 * the file manager, so a mapped-drive path and its UNC form compare equal. Equals and GetHashCode
 * follow the same resolution, so the class can key dictionaries and sets. IsSameFile and
 * IsSameVolume go further and open real file handles, comparing volume serial numbers and file
 * indexes from the operating system. Those two throw when a path cannot be opened, while the
 * string comparisons never touch the disk beyond drive mapping lookup.
 */
using OblaRo.Services;
using OblaRo.Win32;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace OblaRo.IO;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPathComparer))]
public class PathComparer : IPathComparer, IEqualityComparer<string>
{
	/// <summary>
	/// Both the native and the alternate separator, for splitting or trimming paths written with
	/// either slash.
	/// </summary>
	public static readonly char[] DirectorySeparators = [ Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar ];

	public static readonly string DirectorySeparator = Path.DirectorySeparatorChar.ToString();

	private readonly StringComparison _comparison;

	private readonly StringComparer _comparer;

	/// <summary>
	/// Supplies the FileManager that performs UNC resolution, path preparation and file checks.
	/// </summary>
	protected IOblaRoContext OblaRoContext { get; }

	public bool IsCaseSensitive { get; }

	public PathComparer(IOblaRoContext appContext)
	{
		// IsCaseSensitive has no setter or initializer, so it is false here and both fields become
		// the ordinal ignore-case forms.
		_comparison = IsCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		_comparer = IsCaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
		OblaRoContext = appContext;
	}

	public int GetHashCode(string obj)
	{
		// Hashes the UNC form when one exists, so paths that Equals treats as equal after
		// resolution produce the same hash.
		if (OblaRoContext.FileManager.TryGetUncPath(obj, out string uncPath))
			return _comparer.GetHashCode(uncPath);
		else
			return _comparer.GetHashCode(obj);
	}

	public bool Equals(string path1, string path2)
	{
		// null or empty/whitespace = equal
		bool blank1 = string.IsNullOrWhiteSpace(path1);
		// Null, empty and whitespace-only paths are all treated as the same value, so Equals(null,
		// "  ") is true.
		bool blank2 = string.IsNullOrWhiteSpace(path2);

		// XOR
		if (blank1 ^ blank2)
			return false;
		else if (blank1)
			return true;

		// TryGetUncPath succeeds for UNC paths and for paths on mapped network drives, so a local
		// path never equals a network one.
		bool isUnc1 = OblaRoContext.FileManager.TryGetUncPath(path1, out string uncPath1);
		bool isUnc2 = OblaRoContext.FileManager.TryGetUncPath(path2, out string uncPath2);

		// only one is a UNC path
		if (isUnc1 ^ isUnc2)
			return false;
		// both are UNC paths
		else if (isUnc1 && isUnc2)
		{
			path1 = uncPath1;
			path2 = uncPath2;
		}

		return _comparer.Equals(path1, path2);
	}

	public bool IsSameFile(string path1, string path2)
	{
		if (Equals(path1, path2))
			return true;

		if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
			return false;

		// File names must match before any handle is opened, a cheap filter that avoids disk
		// access for most mismatches.
		string fileName1 = Path.GetFileName(path1);
		string fileName2 = Path.GetFileName(path2);

		if (!string.Equals(fileName1, fileName2, StringComparison.OrdinalIgnoreCase))
			return false;

		path1 = OblaRoContext.FileManager.PreparePath(path1);
		path2 = OblaRoContext.FileManager.PreparePath(path2);

		bool isFile1 = OblaRoContext.FileManager.IsFile(path1);
		bool isFile2 = OblaRoContext.FileManager.IsFile(path2);

		// Folders and missing paths return false, because only existing files are opened and
		// compared.
		if (isFile1 != isFile2)
			return false;
		else if (!isFile1)
			return false;

		Kernel32.BY_HANDLE_FILE_INFORMATION objectFileInfo1 = default, objectFileInfo2 = default;

		using (var file1 = Kernel32.CreateFile(path1, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.None, IntPtr.Zero))
		{
			if (file1.IsInvalid)
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

			using (var file2 = Kernel32.CreateFile(path2, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.None, IntPtr.Zero))
			{
				if (file2.IsInvalid)
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

				if (!Kernel32.GetFileInformationByHandle(file1, ref objectFileInfo1))
					throw new IOException($"GetFileInformationByHandle has failed on {path1}");
				if (!Kernel32.GetFileInformationByHandle(file2, ref objectFileInfo2))
					throw new IOException($"GetFileInformationByHandle has failed on {path2}");

				// Volume serial plus the 64-bit file index identifies one file on a volume,
				// independent of the path string used to reach it.
				return objectFileInfo1.VolumeSerialNumber == objectFileInfo2.VolumeSerialNumber
					&& objectFileInfo1.FileIndexHigh == objectFileInfo2.FileIndexHigh
					&& objectFileInfo1.FileIndexLow == objectFileInfo2.FileIndexLow;
			}
		}
	}

	public bool IsSameVolume(string path1, string path2)
	{
		// Null paths return false without opening anything; paths that cannot be opened throw.
		if (path1 == null || path2 == null)
			return false;

		Kernel32.BY_HANDLE_FILE_INFORMATION objectFileInfo1 = default, objectFileInfo2 = default;

		using (var file1 = Kernel32.CreateFile(path1, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.None, IntPtr.Zero))
		{
			if (file1.IsInvalid)
				Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

			using (var file2 = Kernel32.CreateFile(path2, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, FileAttributes.None, IntPtr.Zero))
			{
				if (file2.IsInvalid)
					Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());

				if (!Kernel32.GetFileInformationByHandle(file1, ref objectFileInfo1))
					throw new IOException($"GetFileInformationByHandle has failed on {path1}");
				if (!Kernel32.GetFileInformationByHandle(file2, ref objectFileInfo2))
					throw new IOException($"GetFileInformationByHandle has failed on {path2}");

				return objectFileInfo1.VolumeSerialNumber == objectFileInfo2.VolumeSerialNumber;
			}
		}
	}

	public bool PathBeginsWith(string path, string beginsWith)
	{
		if (path == null)
			return beginsWith == null;

		if (beginsWith == null)
			return false;

		// This is a plain prefix test, so PathBeginsWith(@"C:\Data2", @"C:\Data") is true.
		return path.StartsWith(beginsWith, _comparison);
	}
}
