using OblaRo.Spatial;
using Transcript = OblaRo.Graphics.Brush.Transcript;

namespace OblaRo.Graphics.Media.Transcripts;

/// <summary>
/// Renders the frames of a transcript band over a clock range and writes them to a stream, for
/// video export.
/// </summary>
public interface ITranscriptFrameStreamer
{
    Task StreamFrames(
        Transcript view,
        Extent modelBounds,
        float canvasAspect,
        SizeI frameSize,
        TimeRange clockRange,
        FractionI frameRate,
        Stream output,
        CancellationToken cancellationToken);
}
