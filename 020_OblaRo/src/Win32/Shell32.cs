/*
 * Declares shell32.dll imports for item id lists, shell folders, file info and image lists. It
 * adds two helpers that open Explorer on a folder, or on a file's folder with the file selected.
 * Any id list a caller gets from these functions must be freed with ILFree.
 */
using System.Runtime.InteropServices;
using System.Text;
using OblaRo.Win32.Constants;

namespace OblaRo.Win32;

/// <summary>
///   The shell32.dll functions the file manager calls.
/// </summary>
public static class Shell32
{
	private const string Dll = "shell32.dll";

	/// <summary>
	/// Returns a value greater than 32 on success.
	/// </summary>
	[DllImport(Dll, CharSet = CharSet.Unicode)]
	public static extern nint ShellExecute(nint hwnd, string lpOperation, string lpFile, string lpParameters, string lpDirectory, int nShowCmd);

	[DllImport(Dll, CharSet = CharSet.Unicode)]
	public static extern nint ILCreateFromPath(string pszPath);

	[DllImport(Dll)]
	public static extern void ILFree(nint pidl);

	/// <summary>
	/// Returns an HRESULT. With cidl 0 and a null array, the item itself is the pidl.
	/// </summary>
	[DllImport(Dll)]
	public static extern int SHOpenFolderAndSelectItems(nint pidlFolder, uint cidl, nint[]? apidl, uint dwFlags);

	[DllImport(Dll, CharSet = CharSet.Unicode)]
	public static extern int SHParseDisplayName(string pszName, nint pbc, ref nint ppidl, uint sfgaoIn, out uint psfgaoOut);

	[DllImport(Dll)]
	public static extern nint ILClone(nint pidl);

	[DllImport(Dll)]
	public static extern nint ILCombine(nint pidl1, nint pidl2);

	[DllImport(Dll)]
	public static extern nint ILFindChild(nint pidlParent, nint pidlChild);

	[DllImport(Dll)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool ILRemoveLastID(nint pidl);

	[DllImport(Dll)]
	public static extern int SHGetDesktopFolder(out IShellFolder? ppshf);

	[DllImport(Dll)]
	public static extern int SHGetSpecialFolderLocation(nint hwnd, CSIDL csidl, ref nint ppidl);

	[DllImport(Dll, CharSet = CharSet.Unicode)]
	public static extern nint SHGetFileInfo(nint pidl, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, SHGFI uFlags);

	[DllImport(Dll)]
	public static extern int SHGetNameFromIDList(nint pidl, SIGDN sigdnName, out nint ppszName);

	[DllImport(Dll, CharSet = CharSet.Unicode)]
	[return: MarshalAs(UnmanagedType.Bool)]
	public static extern bool SHGetPathFromIDList(nint pidl, StringBuilder pszPath);

	[DllImport(Dll)]
	public static extern int SHGetImageList(int iImageList, in Guid riid, out nint ppvObj);

	/// <summary>Opens a window of the folder.</summary>
	public static void OpenFolder(string folderPath) => ShowInFolder(folderPath, false);

	/// <summary>Opens a window of the file's folder with the file selected.</summary>
	public static void OpenFolderAndSelectFile(string filePath) => ShowInFolder(filePath, true);

	/// <summary>
	/// Resolves the path to an id list first. A path the shell cannot resolve gives 0, and nothing
	/// is opened.
	/// </summary>
	private static void ShowInFolder(string path, bool select)
	{
		var pidl = ILCreateFromPath(path);
		if (pidl == 0)
			return;

		try
		{
			// Given only the item, the shell opens its parent folder with the item selected.
			if (select)
				SHOpenFolderAndSelectItems(pidl, 0, null, 0);
			else
				ShellExecute(0, "open", path, string.Empty, string.Empty, 1);
		}
		finally
		{
			// Freed in finally, so the id list is released even if a call throws.
			ILFree(pidl);
		}
	}
}
