/*
 * Services handed to a media session's initializers: raster creation, player and load-status
 * factories, path preparation and format-specific rasterizers.
 */
namespace OblaRo.Graphics.Media;

using System;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

public interface IMediaSessionContext
{
    Raster CreateImage(Color color, SizeI size);
    SizeI GetNearestMediaResolution(SizeI pixelSize);
    IAudiovisualSessionPlayer CreatePlayer();
    IExecutionStatus CreateLoadStatus(string title, string message, System.Threading.Tasks.Task completion);

    string PreparePath(string path);

    IImageRasterizer ImageRasterizer { get; }
    IPdfRasterizer PdfRasterizer { get; }
    IModelLoader ModelLoader { get; }
    IHeicRasterizer HeicRasterizer { get; }
    ITiffRasterizer TiffRasterizer { get; }

    /// <summary>
    /// Defaults to MediaFileProbe; the argument is expected to be a path already returned by
    /// PreparePath.
    /// </summary>
    MediaAvailability ProbeMedia(string preparedPath) => MediaFileProbe.Probe(preparedPath);
    /// <summary>
    /// Defaults to the system clock; an implementation can override it to supply another time
    /// source.
    /// </summary>
    TimeProvider Time => TimeProvider.System;
}
