namespace OblaRo.Media;

/// <summary>Decodes HEIC/HEIF images.</summary>
public interface IHeicRasterizer : IImageRasterizer
{
}
