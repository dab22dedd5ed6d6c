namespace OblaRo.IO;

using System.Windows.Media.Imaging;

/// <summary>
/// Represents an item with a physical path on the filesystem.
/// </summary>
public interface IMacFilesystemItem : IFilesystemItem
{
	/// <summary>
	/// The system icon of the item.
	/// </summary>
	BitmapSource Icon { get; }
}
