namespace OblaRo.Media;

/// <summary>
/// How a raster's stream holds its pixels: an image file format, or raw pixel rows.
/// </summary>
public enum RasterEncoding
{
    Undefined,
    Png,
    Jpeg,
    Bmp,
    Gif,
    Ico,
    WebP,
    /// <summary>Uncompressed rows of <see cref="Raster.Stride"/> bytes in <see cref="Raster.PixelFormat"/>.</summary>
    Raw,
}
