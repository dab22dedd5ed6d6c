/*
 * Captures a drive's root path, total size and free space once at construction; the values are not
 * refreshed afterwards.
 */
namespace OblaRo.IO;

public class DiskInfo {
	public DiskInfo(string path) : this(new DriveInfo(Directory.GetDirectoryRoot(path))) { }

	public DiskInfo(DriveInfo driveInfo) : this(driveInfo.RootDirectory.FullName, driveInfo.TotalSize, driveInfo.AvailableFreeSpace) { }

	public DiskInfo(string rootPath, long totalBytes, long freeBytes) {
		RootPath = rootPath;
		TotalBytes = totalBytes;
		FreeBytes = freeBytes;
	}

	public string RootPath { get; }

	public long FreeBytes { get; }

	public long TotalBytes { get; }

	/// <summary>
	/// Initialized once with the type, so its free space is a snapshot from that moment.
	/// </summary>
	public static DiskInfo SystemDisk { get; } = new(Environment.SystemDirectory);
}
