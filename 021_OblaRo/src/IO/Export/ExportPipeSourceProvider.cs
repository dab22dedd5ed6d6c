/*
 * Routes each bound-pipe source key to a producer that writes frames into a stream. ProduceAsync
 * looks the key up in the map given at construction, then switches on the source's runtime type.
 * It passes the source's fields, the provider-wide frame rate and the caller's output stream to
 * the transcript streamer or the rasterizer, and returns that producer's task.
 */
namespace OblaRo.IO.Export;

using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Media.Timelines;

/// <summary>
/// Maps bound-pipe source keys to the producers that fill them during export — routing on the
/// typed <see cref="ExportPipeSource"/>: caption bands come from <see cref="ITranscriptFrameStreamer"/>,
/// scene-frame pipe sources from the shared <see cref="ISceneRasterizer"/>.
/// </summary>
public sealed class ExportPipeSourceProvider(
    IReadOnlyDictionary<string, ExportPipeSource> sources,
    ITranscriptFrameStreamer transcriptStreamer,
    ISceneRasterizer rasterizer,
    FractionI frameRate) : IPipeSourceProvider
{
    private readonly IReadOnlyDictionary<string, ExportPipeSource> _sources = sources;
    private readonly ITranscriptFrameStreamer _transcriptStreamer = transcriptStreamer;
    private readonly ISceneRasterizer _rasterizer = rasterizer;
    /// <summary>
    /// One frame rate is used for every pipe; the sources carry only frame size and clock range.
    /// </summary>
    private readonly FractionI _frameRate = frameRate;

    public Task ProduceAsync(string sourceKey, Stream output, CancellationToken cancellationToken)
    {
        // The method is not async, so an unknown key or an unhandled source type throws at call
        // time rather than inside the returned task.
        if (!this._sources.TryGetValue(sourceKey, out var source))
        {
            throw new ArgumentException($"Unknown pipe source '{sourceKey}'.", nameof(sourceKey));
        }

        return source switch
        {
            TranscriptBandPipeSource band => this._transcriptStreamer.StreamFrames(
                band.View,
                band.ModelBounds,
                band.CanvasAspect,
                band.FrameSize,
                band.ClockRange,
                this._frameRate,
                output,
                cancellationToken),

            SceneFramePipeSource scene => this._rasterizer.StreamFrames(
                scene.Composition,
                scene.FrameSize,
                scene.ClockRange,
                this._frameRate,
                output,
                cancellationToken),

            _ => throw new NotSupportedException(
                $"No producer for pipe source '{source.GetType().Name}'."),
        };
    }
}
