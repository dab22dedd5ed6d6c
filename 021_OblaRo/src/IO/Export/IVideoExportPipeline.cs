using OblaRo.Graphics.Composition;
using OblaRo.Media.Timelines;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Frame-sequence video encode pipeline: rasterizes the exported clip of a playlist frame by frame
/// and encodes it to a file. Implemented by the platform UI layer, which owns the rasterizer.
/// The application coordinator places it behind the export queue so only one export runs at a time.
/// </summary>
public interface IVideoExportPipeline
{
    /// <summary>
    /// The caller chooses outputPath. The outcome comes back as a VideoExportResult, and options
    /// may be left null.
    /// </summary>
    Task<VideoExportResult> Export(
        Playlist playlist,
        EncodingProfile profile,
        string outputPath,
        IExecutionStatus status,
        VideoExportOptions? options = null);
}
