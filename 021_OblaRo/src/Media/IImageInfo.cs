/*
 * Probed image details: the file format and the pixel resolution.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IImageInfo : IMediaInfo
{
    ImageFileFormat Format { get; }
    SizeI Resolution { get; }
}
