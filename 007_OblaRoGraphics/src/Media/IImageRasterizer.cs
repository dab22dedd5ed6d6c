using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Decodes image files into rasters, scaled down to fit a maximum resolution when one is given.
/// </summary>
public interface IImageRasterizer
{
    bool CanHandle(string imagePath);

    bool CanHandle(Stream input);

    SizeI GetSize(string imagePath);

    SizeI GetSize(Stream input);

    Raster Rasterize(string inputPath, SizeI? maxResolution = null);

    Raster Rasterize(Stream input, SizeI? maxResolution = null);
}
