using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.IO.Export;

/// <summary>
/// Three of the four methods report progress through an IExecutionStatus. StreamFrames takes only a
/// CancellationToken, so frame progress for a streamed export never reaches a status object.
/// RasterizeStill returns a file path, RasterizeSequence returns a folder, and StreamFrames writes
/// to the caller's stream and returns nothing.
/// </summary>
public interface ISceneRasterizer
{
    /// <summary>Renders one frame of the composition to <paramref name="outputFolder"/> at
    /// <paramref name="resolution"/> and returns the PNG path. Source and report exports use this.
    /// <paramref name="clockPosition"/> forces media to render at the exact export timeline playhead
    /// instead of a playback-master-clock estimate; null keeps interactive estimation behavior.</summary>
    Task<string> RasterizeStill(
        Composition composition,
        SizeI resolution,
        string outputFolder,
        IExecutionStatus status,
        TimeSpan? clockPosition = null);

    /// <summary>
    /// Settles <paramref name="composition"/> with media rendered at its neutral default position,
    /// then reports where each requested <paramref name="visualIds"/> renders. Drives the
    /// calibration of user-authored transform anchors. Throws if the scene does not settle.
    /// </summary>
    Task<IReadOnlyDictionary<Id<Visual>, LayoutMeasure>> Measure(
        Composition composition,
        SizeI resolution,
        IReadOnlyCollection<Id<Visual>> visualIds,
        IExecutionStatus status);

    /// <summary>Renders every frame of the exported clip range to numbered PNGs under
    /// <paramref name="outputFolder"/> and returns that folder.</summary>
    Task<string> RasterizeSequence(
        Composition composition,
        SizeI resolution,
        TimeRange clockRange,
        FractionI frameRate,
        string outputFolder,
        IExecutionStatus status);

    /// <summary>Renders every frame of the exported clip range as raw RGBA pixels piped to
    /// <paramref name="output"/>, one frame at a time, concurrently with the encoder that consumes them.
    /// Replaces the writes-then-ffmpeg-spawn round trip of <see cref="RasterizeSequence"/>.</summary>
    Task StreamFrames(
        Composition composition,
        SizeI resolution,
        TimeRange clockRange,
        FractionI frameRate,
        Stream output,
        CancellationToken cancellationToken);
}
