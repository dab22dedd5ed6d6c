// Stand-in for WriteableBitmapEx (not served here): the extension class of WriteableBitmap. OblaRo
// calls none of its members; the macOS program names the class to find this assembly.
namespace System.Windows.Media.Imaging;

public static class WriteableBitmapExtensions
{
}
