using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Win32;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Threading;

namespace OblaRo.IO;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IFileManager), typeof(IFileOperations), typeof(IPathResolver))]
public class WindowsFileManager : FileManager
{
	// Cloud Files API info class for the provider of the sync root owning a folder
	private const int CfSyncRootInfoProvider = 2;

	// Offset of the NUL-terminated unicode provider name within the CF_SYNC_ROOT_PROVIDER_INFO struct
	private const int CfProviderNameOffset = sizeof(int);

	// Max name length cldapi allows for the provider name field
	private const int CfProviderNameBytes = 255 * 2;

	// Buffer size for the returned struct
	private const int CfProviderInfoBufferBytes = 2048;

	// HRESULTs for sharing and lock violations
	private const uint HRFileLocked = 0x80070020;

	private const uint HRPortionOfFileLocked = 0x80070021;

	[DllImport("cldapi.dll", EntryPoint = "CfGetSyncRootInfoByPath", ExactSpelling = true, CharSet = CharSet.Unicode)]
	private static extern int CfGetSyncRootInfoByPath(string filePath, int infoClass, [Out] byte[] infoBuffer, int infoBufferLength, out int returnedLength);

	// Name of whichever cloud sync app owns the sync root containing folderPath, or null if it isn't under one
	public override string GetCloudSyncProvider(string folderPath)
	{
		if (string.IsNullOrWhiteSpace(folderPath))
			return null;

		try
		{
			byte[] buffer = new byte[CfProviderInfoBufferBytes];

			// A non-zero HRESULT covers a folder that is not under any sync root, so it means no
			// provider.
			int hr = CfGetSyncRootInfoByPath(folderPath, CfSyncRootInfoProvider, buffer, buffer.Length, out int returned);
			if (hr != 0)
				return null;

			// Reads the fixed 510-byte name field after the leading int, then cuts at the first
			// NUL. The field lies inside the 2048-byte buffer.
			string name = Encoding.Unicode.GetString(buffer, CfProviderNameOffset, CfProviderNameBytes);
			int nullEnd = name.IndexOf('\0');
			if (nullEnd >= 0)
				name = name.Substring(0, nullEnd);

			name = name.Trim();
			// The call succeeded but the name is blank, so return a generic label to still report
			// the folder as synced.
			return name.Length > 0 ? name : "a cloud sync app";
		}
		catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or ArgumentException)
		{
			// API unavailable or odd path string - skip detection
			return null;
		}
	}

	public WindowsFileManager(IWorkList workList, Lazy<INavigationService> navigationService, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
		: base(workList, navigationService, mediaContext, oblaRoContext)
	{
	}

	public override bool TryGetUncPath(string path, out string uncPath)
	{
		uncPath = string.Empty;

		if (string.IsNullOrWhiteSpace(path))
			return false;

		if (IsUncPath(path))
		{
			uncPath = path;
			return true;
		}
		else if (path.Length <= 2 || !IsWindowsDrivePath(path))
			return false;

		// try to get UNC path of mapped drive, e.g: Z:
		int bufferSize = 512;
		var netPath = new StringBuilder(bufferSize);

		// Only the drive part, e.g. Z:, is looked up. bufferSize goes in as capacity and may be
		// updated.
		int result = Mpr.WNetGetConnection(path.Substring(0, 2), netPath, ref bufferSize);
		if (result != 0)
			return false;

		// E.g. Z:\media\a.mp4 with Z: mapped to \\srv\share gives media\a.mp4, then
		// \\srv\share\media\a.mp4.
		string relativePath = Path.GetFullPath(path).Substring(Path.GetPathRoot(path).Length);

		path = Path.Combine(netPath.ToString().TrimEnd(), relativePath);
		uncPath = TrimPath(path);
		return true;
	}

	private static bool IsWindowsDrivePath(string path)
	{
		if (path == null || path.Length < 2)
			return false;

		char drive = path[0];
		char volumeSeparator = path[1];

		// drive letter followed by volume separator
		return ((drive >= 'a' && drive <= 'z') || (drive >= 'A' && drive <= 'Z')) && volumeSeparator == Path.VolumeSeparatorChar;
	}

	public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
	{
		if (!IsFile(path) && !IsFolder(path))
		{
			string parentFolder = Path.GetDirectoryName(path);

			if (!openParentFolderIfMissing || !IsFolder(parentFolder))
				return false;
			else
				path = parentFolder;
		}

		// Collapses current-folder segments: C:\a\.\b becomes C:\a\b.
		path = path.Replace(@"\.\", @"\");

		if (IsFolder(path))
		{
			Shell32.OpenFolder(path);
			return true;
		}
		else
		{
			// Files are shown selected in their folder, not launched.
			Shell32.OpenFolderAndSelectFile(path);
			return true;
		}
	}

	public override bool OpenInDefaultApp(string path)
	{
		if (IsFolder(path))
			return OpenInShell(path);
		else if (!IsFile(path))
			return false;

		// Posted to the UI dispatcher and true is returned at once, so a failed launch is never
		// reported.
		System.Windows.Application.Current.Dispatcher.InvokeAsyncChecked(() =>
		{
			const int SW_SHOWNORMAL = 1;
			Shell32.ShellExecute(nint.Zero, "open", path, string.Empty, string.Empty, SW_SHOWNORMAL);
		}, DispatcherPriority.Normal);

		return true;
	}

	public override string PreparePath(string path, PathPrepareFlags options)
	{
		if (string.IsNullOrWhiteSpace(path))
			return path;

		// Slashes are normalised first so the regex and prefix checks below only see backslashes.
		path = path.Replace('/', '\\').Replace(@"\.\", @"\");

		// detect 8.3 DOS short names (e.g. C:\PROGRA~1)
		bool isShortName = Regex.IsMatch(path, @"\\[^\\]{1,8}~\d+(\.[^\\]{1,3})?(\\|$)", RegexOptions.IgnoreCase);

		// detect long paths (have to assume relative paths are absolute because current directory could be different)
		bool isLongPath = path.Length > 259;

		// detect UNC extended paths
		bool isExtendedLength = path.StartsWith(@"\\?\");

		// 259 is the longest plain path, since MAX_PATH 260 includes the terminating NUL.
		if (options.HasFlag(PathPrepareFlags.ShortPath))
		{
			// only extended length prefixes used on Windows for now

			if (isExtendedLength)
			{
				// The prefix is dropped before the length check, so only the real path length
				// counts.
				path = path.Substring(@"\\?\".Length);

				isLongPath = path.Length > 259;
			}

			if (isLongPath)
			{
				// get short path name
				try
				{
					// The prefix lets GetShortPathName accept a path over 259 characters.
					string longPath = @"\\?\" + path;

					StringBuilder buffer = new StringBuilder(259);
					// The return value is ignored. An empty buffer, including a short name that
					// does not fit, leaves the path unchanged.
					Kernel32.GetShortPathName(longPath, buffer, 259);

					if (buffer.Length > 0)
					{
						path = buffer.ToString();
						isLongPath = path.Length > 259;
						isExtendedLength = path.StartsWith(@"\\?\");
						if (isExtendedLength)
						{
							path = path.Substring(@"\\?\".Length);
							isLongPath = path.Length > 259;
							isExtendedLength = false;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}
		else if (isLongPath || isShortName)
		{
			if (isShortName)
			{
				// get long path name
				try
				{
					// 32767 is the largest extended-length path.
					StringBuilder buffer = new StringBuilder(32767);

					Kernel32.GetLongPathName(path, buffer, (uint)buffer.Capacity);

					if (buffer.Length > 0)
					{
						path = buffer.ToString();
						isLongPath = path.Length > 259;
						isExtendedLength = path.StartsWith(@"\\?\");
					}
				}
				catch (Exception)
				{
				}
			}

			// With StripAffixes no prefix is added, since it would be removed below anyway.
			if (isLongPath && !isExtendedLength && !options.HasFlag(PathPrepareFlags.StripAffixes))
			{
				// see; https://docs.microsoft.com/en-us/windows/win32/fileio/naming-a-file#maximum-path-length-limitation
				// add extended-length device prefix 

				path = @"\\?\" + path;
			}
		}

		if (options.HasFlag(PathPrepareFlags.StripAffixes))
			path = StripExtendedLengthPrefix(path);

		// E.g. C:\tools\app becomes C:\tools\app.exe, app.EXE is kept as is, and a trailing
		// separator throws.
		if (options.HasFlag(PathPrepareFlags.EnsureExecutable))
		{
			if (Path.EndsInDirectorySeparator(path))
				throw new ArgumentException("Path is not an executable.");

			const string dosProgramExt = @".exe";

			// add executable extension if missed off
			if (!dosProgramExt.Equals(Path.GetExtension(path), StringComparison.OrdinalIgnoreCase))
				path += dosProgramExt;
		}

		return path;
	}

	public static string StripExtendedLengthPrefix(string path)
	{
		// E.g. \\?\UNC\srv\share\x becomes \\srv\share\x. Other paths lose only the plain \\?\
		// prefix.
		if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
			return @"\\" + path.Substring(@"\\?\UNC\".Length);
		else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
			return path.Substring(@"\\?\".Length);

		return path;
	}

	protected override bool IsFileLockedException(IOException ex)
	{
		uint hr = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(ex);

		// Only sharing and lock violations count as locked. Access denied or a missing file do
		// not.
		return hr == HRFileLocked || hr == HRPortionOfFileLocked;
	}
}
