/*
 * Declares a cache of waveform peak sources keyed by source path, where each source exposes its
 * duration, bucket size, completion, error and an Updated event, and returns peak slices for time
 * ranges.
 */
using OblaRo.Drawing;
using System;

namespace OblaRo.Media
{
    public interface IWaveformPeakCache
    {
        IWaveformPeakSource GetOrCreate(string sourcePath, TimeRange? priorityRange = null);

        /// <summary>
        /// Takes a nullable path and returns a nullable source, unlike GetOrCreate, whose result is
        /// non-nullable, so callers must handle null here.
        /// </summary>
        IWaveformPeakSource? TryGet(string? sourcePath);
    }

    public interface IWaveformPeakSource
    {
        event EventHandler? Updated;

        TimeSpan Duration { get; }

        float SecondsPerBucket { get; }

        Exception? Error { get; }

        bool IsComplete { get; }

        void RequestPriority(TimeRange range);

        bool IsRangeFilled(TimeRange range);

        PeakInfo[] Slice(TimeRange range, float peakDurationSeconds, out bool isComplete);
    }
}
