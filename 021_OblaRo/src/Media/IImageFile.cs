/*
 * An imageable, stampable image file that can be rotated clockwise by an Angle, asynchronously.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IImageFile : IImageableFile, IStampableFile
{
    Task Rotate(Angle clockwise, CancellationToken token = default);
}
