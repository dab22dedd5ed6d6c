using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// An image held in a stream, encoded or as raw pixels. The raster owns its stream.
/// </summary>
public sealed class Raster : IDisposable
{
    public required Stream Stream { get; init; }

    /// <summary>Size in pixels.</summary>
    public SizeI Resolution { get; init; }

    public RasterEncoding Encoding { get; init; }

    public RasterPixelFormat PixelFormat { get; init; }

    /// <summary>Bytes a row for raw rasters; null for encoded ones, or where rows are tightly packed.</summary>
    public int? Stride { get; init; }

    /// <summary>Encoding quality, 0..1.</summary>
    public float Quality { get; init; } = 1f;

    public void Dispose() => Stream.Dispose();
}
