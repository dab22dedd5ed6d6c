namespace OblaRo.Media;

public enum RasterPixelFormat
{
    Undefined,
    /// <summary>Four bytes a pixel: red, green, blue, alpha.</summary>
    Rgba8888,
    /// <summary>Four bytes a pixel: blue, green, red, alpha.</summary>
    Bgra8888,
    /// <summary>One alpha byte a pixel.</summary>
    A8,
    /// <summary>No raw layout: the pixels are held in an encoded image (see <see cref="Raster.Encoding"/>).</summary>
    BitmapEncoded,
    /// <summary>Three bytes a pixel: red, green, blue.</summary>
    Rgb,
    /// <summary>One gray byte a pixel.</summary>
    Grayscale,
}
