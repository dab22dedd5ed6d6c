/*
 * A content source that may expose a raster image, or null.
 */
using OblaRo.Media;

namespace OblaRo.Graphics.Media;

public interface IImageSource : IContentSource
{
    Raster? Image { get; }
}
