using System.Diagnostics;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// The aggregate of one window of <see cref="FrameStats"/>, computed on demand from the
/// ring's most recent entries (<see cref="FrameStatsRing.Summarize"/>). Everything here
/// restates a per-pass field: frame percentiles and maximum are the tiles' own
/// first-tile-to-last semantics, stage means are averages over rendered passes in ms, and
/// the GC counts and pause are sums of those each pass recorded over itself.
/// </summary>
public sealed record FrameStatsSummary
{
    /// <summary>
    /// The actual span the entries cover, first pass start to last pass end. It is smaller
    /// than the requested window when the pulse generator has run for less time than that.
    /// </summary>
    public TimeSpan Window { get; init; }

    public int Passes { get; init; }

    public int Rendered { get; init; }

    public int Presented { get; init; }

    public int Coalesced { get; init; }

    public int NoRender { get; init; }

    public int Held { get; init; }

    public int Faulted { get; init; }

    public int Late { get; init; }

    public int IdlePasses { get; init; }

    public double PassesPerSecond { get; init; }

    public double RenderedPerSecond { get; init; }

    public double PresentedPerSecond { get; init; }

    public double FrameP50Ms { get; init; } = double.NaN;

    public double FrameP95Ms { get; init; } = double.NaN;

    public double FrameP99Ms { get; init; } = double.NaN;

    public double FrameMaxMs { get; init; } = double.NaN;

    public double[] StageMeansMs { get; init; } = new double[8];

    public double PresentMeanMs { get; init; }

    public int GpuFrames { get; init; }

    public double GpuMeanMs { get; init; } = double.NaN;

    public double GpuMaxMs { get; init; } = double.NaN;

    public int Gc0 { get; init; }

    public int Gc1 { get; init; }

    public int Gc2 { get; init; }

    public double GcPauseMs { get; init; }

    public bool IdleNow { get; init; }

    public bool HeldNow { get; init; }

    /// <summary>Stage names, indexed like <see cref="FrameStats"/>'s per-stage slots.</summary>
    public static readonly string[] StageNames =
        [ "drain", "clocks", "tracks", "prepare", "render", "commit", "dispose", "state" ];

    /// <summary>
    /// Summarises the most recent span of <paramref name="entries"/> (the index range
    /// ending at <paramref name="count"/> exclusive, as
    /// <see cref="FrameStatsRing.Snapshot"/> fills it). The window is measured from the
    /// last pass's start backwards; an empty range yields the zero summary.
    /// </summary>
    public static FrameStatsSummary Compute(
        FrameStats[] entries,
        int count,
        TimeSpan window,
        double[] scratch)
    {
        if (count == 0) {
            return new FrameStatsSummary();
        }

        var last = entries[count - 1];
        // The window length is converted to Stopwatch ticks so it compares directly with the
        // entries' start timestamps.
        long windowTicks = (long)(window.TotalSeconds * Stopwatch.Frequency);
        int first = count - 1;

        // Walks backwards while the earlier pass started within the window of the last pass's
        // start, so at least the last entry is always included.
        while (first > 0 && last.StartTimestamp - entries[first - 1].StartTimestamp <= windowTicks) {
            first--;
        }

        return Compute(entries, count, first, scratch);
    }

    /// <summary>
    /// Summarises the passes whose start is at or after
    /// <paramref name="sinceTimestamp"/>, however many there are.
    /// </summary>
    public static FrameStatsSummary ComputeSince(
        FrameStats[] entries,
        int count,
        long sinceTimestamp,
        double[] scratch)
    {
        int first = count;
        // Scans backwards while entries start at or after the cutoff. This assumes start
        // timestamps rise with the index.
        while (first > 0 && entries[first - 1].StartTimestamp >= sinceTimestamp) {
            first--;
        }

        // When no entry qualifies, the result is the zero summary, which avoids indexing
        // entries[count - 1] on an empty range.
        return first == count ? new FrameStatsSummary() : Compute(entries, count, first, scratch);
    }

    private static FrameStatsSummary Compute(
        FrameStats[] entries,
        int count,
        int first,
        double[] scratch)
    {
        var last = entries[count - 1];

        int passes = 0;
        int rendered = 0;
        int presented = 0;
        int coalesced = 0;
        int noRender = 0;
        int held = 0;
        int faulted = 0;
        int late = 0;
        int idle = 0;
        int gc0 = 0;
        int gc1 = 0;
        int gc2 = 0;
        long gcPause = 0;

        Span<long> stageTicks = stackalloc long[8];
        long presentTicks = 0;
        long frameTicks = 0;
        long gpuTicks = 0;
        long gpuMax = 0;
        int frameSamples = 0;
        int gpuFrames = 0;

        for (int i = first; i < count; i++) {
            ref var entry = ref entries[i];
            passes++;

            if (entry.WasIdle) {
                idle++;
            }
            if (entry.IsLate) {
                late++;
            }
            gc0 += entry.Gc0;
            gc1 += entry.Gc1;
            gc2 += entry.Gc2;
            gcPause += entry.GcPauseTicks100ns;

            switch (entry.Outcome) {
                case PassOutcome.Rendered:
                    rendered++;
                    presented += entry.Presented;
                    coalesced += entry.Coalesced;
                    // The scratch array must hold at least as many slots as there are rendered
                    // passes in the range, or this write throws.
                    scratch[frameSamples++] = FrameStats.ToMilliseconds(entry.FrameTicks);
                    frameTicks += entry.FrameTicks;
                    stageTicks[0] += entry.DrainTicks;
                    stageTicks[1] += entry.ClocksTicks;
                    stageTicks[2] += entry.TracksTicks;
                    stageTicks[3] += entry.PrepareTicks;
                    stageTicks[4] += entry.RenderTicks;
                    stageTicks[5] += entry.CommitTicks;
                    stageTicks[6] += entry.DisposeTicks;
                    stageTicks[7] += entry.StateTicks;
                    presentTicks += entry.PresentTicks;
                    // A zero or negative GPU time means no GPU sample for that pass, so it is left
                    // out of the GPU count, mean and max.
                    if (entry.GpuNanoseconds > 0) {
                        gpuFrames++;
                        gpuTicks += entry.GpuNanoseconds;
                        gpuMax = Math.Max(gpuMax, entry.GpuNanoseconds);
                    }
                    break;
                case PassOutcome.NoRender:
                    noRender++;
                    break;
                case PassOutcome.Held:
                    held++;
                    break;
                case PassOutcome.Faulted:
                    faulted++;
                    break;
            }
        }

        var firstEntry = entries[first];
        // The span runs from the first pass's start to the last pass's end. The 1 ms floor keeps
        // the per-second rates finite when the range is a single near-instant pass.
        double windowSeconds = Math.Max(
            (double)(last.StartTimestamp - firstEntry.StartTimestamp + last.TotalTicks)
                / Stopwatch.Frequency,
            0.001);

        var stageMeans = new double[StageNames.Length];
        // When nothing was rendered, the stage means stay zero rather than dividing by zero.
        if (rendered > 0) {
            for (int i = 0; i < StageNames.Length; i++) {
                stageMeans[i] = FrameStats.ToMilliseconds(stageTicks[i]) / rendered;
            }
        }

        double p50 = double.NaN;
        double p95 = double.NaN;
        double p99 = double.NaN;
        double max = double.NaN;
        if (frameSamples > 0) {
            // Only the filled prefix is sorted, because scratch may hold stale values past
            // frameSamples from an earlier call.
            Array.Sort(scratch, 0, frameSamples);
            p50 = Percentile(scratch, frameSamples, 0.50);
            p95 = Percentile(scratch, frameSamples, 0.95);
            p99 = Percentile(scratch, frameSamples, 0.99);
            max = scratch[frameSamples - 1];
        }

        return new FrameStatsSummary {
            Window = TimeSpan.FromSeconds(windowSeconds),
            Passes = passes,
            Rendered = rendered,
            Presented = presented,
            Coalesced = coalesced,
            NoRender = noRender,
            Held = held,
            Faulted = faulted,
            Late = late,
            IdlePasses = idle,
            PassesPerSecond = passes / windowSeconds,
            RenderedPerSecond = rendered / windowSeconds,
            PresentedPerSecond = presented / windowSeconds,
            FrameP50Ms = p50,
            FrameP95Ms = p95,
            FrameP99Ms = p99,
            FrameMaxMs = max,
            StageMeansMs = stageMeans,
            PresentMeanMs = rendered > 0 ? FrameStats.ToMilliseconds(presentTicks) / rendered : 0,
            GpuFrames = gpuFrames,
            GpuMeanMs = gpuFrames > 0 ? gpuTicks / 1_000_000.0 / gpuFrames : double.NaN,
            GpuMaxMs = gpuFrames > 0 ? gpuMax / 1_000_000.0 : double.NaN,
            Gc0 = gc0,
            Gc1 = gc1,
            Gc2 = gc2,
            GcPauseMs = gcPause / 10_000.0,
            IdleNow = last.IdleAfter,
            HeldNow = last.Outcome == PassOutcome.Held,
        };
    }

    /// <summary>
    /// The <paramref name="p"/> percentile of an already-sorted sample, using the
    /// nearest-rank method: interpolation would put off-by-half-a-frame percentiles into
    /// trace-diff gates that compare two runs of the same fixture.
    /// </summary>
    private static double Percentile(double[] sorted, int count, double p)
    {
        // Nearest rank: with 20 samples, p95 gives ceil(19.0) - 1 = 18, the 19th smallest value.
        // The clamp keeps p near 0 from producing rank -1.
        int rank = (int)Math.Ceiling(p * count) - 1;
        return sorted[Math.Clamp(rank, 0, count - 1)];
    }
}
