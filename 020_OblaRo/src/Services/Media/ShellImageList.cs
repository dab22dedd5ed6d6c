using System.Drawing;
using System.Runtime.InteropServices;
using OblaRo.Win32;

namespace OblaRo.Services.Media;

/// <summary>
///   The shell's system image list: the icon at the index SHGetFileInfo gives for an item.
/// </summary>
public static class ShellImageList
{
	private const int SHIL_LARGE = 0;
	private const int SHIL_SMALL = 1;
	private static readonly Guid IID_IImageList = new("46EB5926-582E-4017-9FDF-E8998DAA0950");

	/// <summary>
	///   The icon, or null when the index is unknown or the list gives none.
	/// </summary>
	public static Icon? GetIcon(int index, bool large)
	{
		if (index < 0 || Shell32.SHGetImageList(large ? SHIL_LARGE : SHIL_SMALL, IID_IImageList, out var imageList) != 0)
			return null;

		try
		{
			var handle = Comctl32.ImageList_GetIcon(imageList, index, 0);
			return handle == 0 ? null : Icon.FromHandle(handle);
		}
		finally
		{
			Marshal.Release(imageList);
		}
	}
}
