using OblaRo.IO;

namespace OblaRo.Media;

/// <summary>
/// Reads an image file's format and pixel size, the size through the image rasterizer (so TIFF and HEIC too);
/// the file is read again on every call, so a forced refresh reads it the same way.
/// </summary>
[ServiceRegistration(CreationPolicy.Transient, typeof(IImageProbe))]
public class SkiaImageProbe(IImageRasterizer rasterizer) : IImageProbe
{
    public IImageInfo GetMediaInfo(IImageableFile file, CancellationToken token = default) => GetMediaInfo(file, false, token);

    public IImageInfo GetMediaInfo(IImageableFile file, bool forceRefresh, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        var path = file.Path;
        return new ImageInfo { Path = path, Format = GetFormat(path), Resolution = rasterizer.GetSize(path) };
    }

    private static ImageFileFormat GetFormat(string path)
    {
        if (PathHelper.HasExtension(path, ".bmp"))
            return ImageFileFormat.Bitmap;
        if (PathHelper.HasExtension(path, ".jpg", ".jpeg"))
            return ImageFileFormat.Jpeg;
        if (PathHelper.HasExtension(path, ".png"))
            return ImageFileFormat.Png;
        return PathHelper.HasExtension(path, ".tif", ".tiff") ? ImageFileFormat.Tiff : ImageFileFormat.Other;
    }
}
