using System;
using System.Threading;
using System.Threading.Tasks;

using OblaRo.Collections;

namespace OblaRo.Media;

/// <summary>
/// Represents a service for retrieving audio waveform peaks from media.
/// </summary>
public interface IPeakProvider : IAsyncDisposable
{
    /// <summary>
    /// Asynchronously retrieves the peak audio data for a specified media file.
    /// </summary>
    /// <param name="mediaPath">The path to the media file to analyze.</param>
    /// <param name="info">The waveform parameters determining the number of pixels and precision.</param>
    /// <param name="token">A token to monitor for cancellation requests.</param>
    /// <returns>
    ///   <para>A task that promises an array of peak records for accurate drawing.</para>
    ///   <para>The array is empty if the file cannot be read.</para>
    ///   <para>The array is undefined if the task is cancelled or an exception is thrown.</para>
    /// </returns>
    Task<IReadOnlyArray<PeakInfo>> GetPeaks(string mediaPath, WaveformInfo info, CancellationToken token = default);
}
