using OblaRo.Spatial;

namespace OblaRo.Media;

/// <summary>
/// Supports conversion to an image for processing and display (preview and print) purposes,
/// which can include stamping, rotation, and resolution change.
/// </summary>
public interface IImageableFile : IMediaFile<IImageMedia>
{
    /// <summary>
    /// Caps stamp drawing area for (e.g.) ink on pages, while also impacting memory footprint
    /// and performance.
    /// Default is 4096 because a 4k monitor has a vertical height of 2160 pixels, so this
    /// choice includes natural monitor resolutions as of this writing.
    /// </summary>
    Raster GetImage(IImageParameters parameters, int maxVerticalResolution = Constants.MediaMaxVerticalResolutionDefault, CancellationToken token = default);
    /// <summary>
    /// Returns a floating Size, while GetImage caps pixel height at maxVerticalResolution, which is
    /// 4096 by default.
    /// </summary>
    Size GetDimensions();
}
