using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// What is known of a loaded image: its file format and its size in pixels.
/// </summary>
public class ImageInfo : MediaInfo<ImageInfo>, IImageInfo
{
    public override void CopyTo(ImageInfo destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        destination.Format = Format;
        destination.Resolution = Resolution;
    }

    public ImageFileFormat Format { get; set; }

    public SizeI Resolution { get; set; }
}
