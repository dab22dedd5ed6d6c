using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Media;

/// <summary>
/// Rasterizes media and media-backed records to PNG, directly from their source files
/// with vector sources re-rasterized at the requested dimension (never by scaling a
/// fixed-resolution bitmap cache). Headless, no-GPU counterpart of the interactive
/// rasterizer; backs source preparation exports.
/// </summary>
public interface IMediaContentRasterizer : IDisposable
{
    /// <summary>
    /// Renders one media-backed record (omitted when a scope has no matching media, etc.)
    /// at its natural pixel size: a page at its paper dimensions and resolution, highlight
    /// art at the page's resolution (documents first, derivatives recursively), or native
    /// media. Drawing-only media returns null.
    /// </summary>
    Task<Raster?> RenderRecord(
        IMediaRecord record,
        IRepository repository,
        MediaRasterizeOptions options,
        IExecutionStatus status);

    /// <summary>
    /// Resolves a media record into its "done right and fast" render composition.
    /// </summary>
    Task<Composition> Compose(IMediaRecord record, IRepository repository);

    /// <summary>
    /// Settles a composition (media, text, and highlight layers) into a single PNG bitmap at its final export dimensions.
    /// Shared final step for media rendering and media-backed timelines.
    /// </summary>
    Task<RasterizedContent> RenderComposition(Composition composition, MediaRasterizeOptions options, IExecutionStatus status);
}
