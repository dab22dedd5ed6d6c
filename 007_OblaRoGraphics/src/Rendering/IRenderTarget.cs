using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Represents a rendering target for graphics output.
/// </summary>
public interface IRenderTarget : IDisposable
{
    event EventHandler? ResolutionChanged;

    /// <summary>
    /// Gets a value indicating whether this target excludes overlay chrome (e.g., guides, safe areas, rulers).
    /// When true, renderers should skip decorative elements and show only actual graphics content.
    /// Defaults to false.
    /// </summary>
    bool ExcludesChrome => false;

    /// <summary>
    /// Encoding defaults to PNG, and the token lets the caller abandon an encode in progress.
    /// </summary>
    Task<Raster> EncodeAsImage(RasterEncoding encoding = RasterEncoding.Png, CancellationToken ct = default);

    /// <summary>
    /// This is a pixel size, held as integers.
    /// </summary>
    SizeI Resolution { get; }
}
