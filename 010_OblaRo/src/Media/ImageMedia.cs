using System.IO;
using OblaRo.Drawing;

namespace OblaRo.Media;

/// <summary>
/// Base of the platform's image media: loading follows the reference count, as for every
/// <see cref="MediaBase{TMediaFile,TMediaParams,TInfo,TInfoImpl}"/>; a platform decodes the pixels,
/// writes them to a stream and hands them to an edit.
/// </summary>
public abstract class ImageMedia : MediaBase<IImageableFile, IImageParameters, IImageInfo, ImageInfo>, IImageMedia
{
    protected ImageMedia(IImageParameters parameters, IMediaContext mediaContext)
        : base(parameters, mediaContext)
    {
    }

    public abstract void Save(Stream destination);

    /// <summary>Writes the image to a new file at <paramref name="path"/>, replacing any there.</summary>
    public void Save(string path)
    {
        using var stream = File.Create(path);
        Save(stream);
    }

    public abstract void Edit(Action<IImageContext> edit);

    /// <summary>Sets every pixel transparent.</summary>
    public void Clear() => Edit(context => context.SetAllPixels(new Color(0, 0, 0, 0)));
}
