using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Media.Timelines;

namespace OblaRo.IO.Export;

/// <summary>
/// Produces raw transcript-band pixel frames for composed pipes, keyed by
/// source key.
///
/// The <see cref="IPipeSourceProvider"/> contract supplies no clock, so the
/// duration is the source's loaded clock range, and the frame rate the output
/// spec's exact rational.
/// </summary>
public sealed class TranscriptBandPipeSourceProvider : IPipeSourceProvider
{
    private readonly IReadOnlyDictionary<string, TranscriptBandPipeSource> _sources;
    private readonly ITranscriptFrameStreamer _streamer;
    /// <summary>
    /// One frame rate serves every source, so each source's clock range is sampled at the same
    /// output rate.
    /// </summary>
    private readonly FractionI _frameRate;

    public TranscriptBandPipeSourceProvider(
        IReadOnlyDictionary<string, TranscriptBandPipeSource> sources,
        ITranscriptFrameStreamer streamer,
        FractionI frameRate)
    {
        _sources = sources;
        _streamer = streamer;
        _frameRate = frameRate;
    }

    /// <inheritdoc />
    public Task ProduceAsync(string sourceKey, Stream output, CancellationToken cancellationToken)
    {
        // Because this method is not async, an unknown key throws at the call itself, not through
        // the returned task. Keys match by the dictionary's own comparer.
        if (!_sources.TryGetValue(sourceKey, out var source))
        {
            throw new ArgumentException($"Unknown pipe source '{sourceKey}'.", nameof(sourceKey));
        }

        // Stream frames over the source's clock range at the output frame rate.
        return _streamer.StreamFrames(
           source.View,
           source.ModelBounds,
           source.CanvasAspect,
           source.FrameSize,
           source.ClockRange,
           _frameRate,
           output,
           cancellationToken);
    }
}
