/*
 * Holds waveform peak summaries ordered by time and finds, by binary search, the peak whose
 * interval holds a given time. Each peak covers the range from its Time to the next peak's Time.
 * The last peak matches only a time equivalent to its own.
 */
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Media;

public class PeakCache
{
    public PeakCache(IReadOnlyArray<PeakInfo> peaks, int samplesPerPeak)
    {
        Peaks = peaks;
        SamplesPerPeak = samplesPerPeak;
    }

    public int FindFirstPeakIndex(TimeSpan time)
    {
        return FindFirstPeakIndex(time, 0, Peaks.Count - 1);
    }

    /// <summary>
    /// Recursive search that assumes Peaks is sorted ascending by Time. It returns -1 when no
    /// interval holds time; empty Peaks starts with bounds 0 and -1 and also yields -1.
    /// </summary>
    int FindFirstPeakIndex(TimeSpan time, int i1, int i2)
    {
        if (i2 - i1 <= 1)
        {
            return IsPeakAtTime(time, i1) ? i1 : IsPeakAtTime(time, i2) ? i2 : -1;
        }
        var i = (i1 + i2) / 2;
        var peakTime = Peaks[i].Time;
        if (IsPeakAtTime(time, i))
            return i;
        else if (time < peakTime)
            return FindFirstPeakIndex(time, i1, i - 1);
        else
            return FindFirstPeakIndex(time, i + 1, i2);
    }

    bool IsPeakAtTime(TimeSpan time, int peakIndex)
    {
        if (peakIndex < 0 || peakIndex >= Peaks.Count)
            return false;
        if (peakIndex == Peaks.Count - 1)
            return Peaks[peakIndex].Time.IsEquivalent(time);
        var range = new TimeRange(Peaks[peakIndex].Time, Peaks[peakIndex + 1].Time);
        return range.Contains(time);
    }

    public IReadOnlyArray<PeakInfo> Peaks { get; }
    public int SamplesPerPeak { get; }
    public TimeRange Range => new(Peaks.First().Time, Peaks.Last().Time);
}

public readonly struct PeakInfo
{
    public readonly float Min;
    public readonly float Max;
    public readonly TimeSpan Time;

    public PeakInfo(float min, float max, TimeSpan time)
    {
        Max = max;
        Min = min;
        Time = time;
    }

    /// <summary>
    /// The larger of Max and -Min; for example, Min -0.8 and Max 0.5 give 0.8.
    /// </summary>
    public float Magnitude => Math.Max(Max, -Min);
}
