using System.IO;
using System.Threading;

namespace OblaRo.Media;

public static class ImageableFileExtensions
{
    /// <summary>
    /// Writes the file's image, <paramref name="verticalResolution"/> pixels high, to
    /// <paramref name="path"/> in the encoding the file renders (PNG for pages and images).
    /// </summary>
    public static void Save(this IImageableFile file, string path, int verticalResolution, CancellationToken token = default)
    {
        using var image = file.GetImage(new ImageParameters(file, verticalResolution), verticalResolution, token);
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write);
        image.Stream.CopyTo(output);
    }
}
