namespace OblaRo.Media;

/// <summary>Decodes TIFF images.</summary>
public interface ITiffRasterizer : IImageRasterizer
{
}
