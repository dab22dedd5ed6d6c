/*
 * Delegate type for an asynchronous routine that extracts peaks for a time range of a file, hands
 * them to onPeaks as read-only lists and takes a cancellation token.
 */
using OblaRo.Drawing;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    public delegate Task WaveformPeakExtraction(string path, TimeRange range, float peakDurationSeconds, Action<IReadOnlyList<PeakInfo>> onPeaks, CancellationToken token);
}
