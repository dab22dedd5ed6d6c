/*
 * Extends the audiovisual encoder contract with two asynchronous audio operations that report
 * progress through an execution status.
 */
using OblaRo.Drawing;
using OblaRo.Media.Timelines;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Media;

public interface IFFmpegAudiovisualEncoder : IAudiovisualEncoder {
    Task GenerateAudioWaveformImage(String path, TimeRange? range, Color foreground, Color background, SizeI resolution, String outPath, IExecutionStatus status);
    /// <summary>
    /// Unlike the waveform image, the range here is required, and peaks reach the caller only
    /// through the callback, not the returned task.
    /// </summary>
    Task ExtractAudioPeaks(String path, TimeRange range, Single peakDurationSeconds, Action<IReadOnlyList<PeakInfo>> onPeaks, IExecutionStatus status);
}
