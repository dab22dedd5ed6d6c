/*
 * Creates solid-fill rasters at a given pixel size and exposes the image rasterizer.
 */
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Media;

public interface IImageToolkit
{
    Raster CreateImage(Color fillColor, SizeI resolution);
    IImageRasterizer Rasterizer { get; }
}
