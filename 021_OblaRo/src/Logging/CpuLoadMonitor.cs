namespace OblaRo.Logging;

/// <summary>
/// Pure logic behind the sentry's sustained-CPU warning. Fed one
/// accumulated-CPU-time data point per sample by
/// <see cref="ApplicationLogOrchestrator"/>, it decides when a load
/// episode begins (N consecutive high samples), when it ends (one sample
/// back under both thresholds), and how often to report while it lasts.
/// Low-CPU samples are recorded nowhere — the log stays a pipe, not a
/// graph.
/// </summary>
/// <remarks>
/// The two thresholds are OR'd: a sample counts as high when either the
/// machine-percent threshold or the busy-core threshold is reached.
/// </remarks>
public sealed class CpuLoadMonitor
{
    /// <summary>Default machine-percent threshold.</summary>
    public const double DefaultHighMachinePercent = 50.0;
    /// <summary>Default core-count threshold.</summary>
    public const double DefaultHighCores = 2.0;
    /// <summary>Default consecutive-high-sample count to enter an episode.</summary>
    public const int DefaultConsecutiveSamples = 3;

    private readonly int _processorCount;
    private readonly double _highMachinePercent;
    private readonly double _highCores;
    private readonly int _consecutiveSamples;
    private readonly TimeSpan _reportInterval;

    private TimeSpan? _lastProcessorTime;
    private DateTime _lastSampleUtc;

    private int _consecutiveHigh;
    private DateTime _firstHighUtc;

    private bool _isInEpisode;
    private DateTime _lastReportUtc;

    public CpuLoadMonitor(
        int processorCount,
        double highMachinePercent = DefaultHighMachinePercent,
        double highCores = DefaultHighCores,
        int consecutiveSamples = DefaultConsecutiveSamples,
        TimeSpan? reportInterval = null)
    {
        // Clamped to at least one so the percent calculation never divides by zero.
        _processorCount = Math.Max(1, processorCount);
        _highMachinePercent = highMachinePercent;
        _highCores = highCores;
        // A count of zero or less would behave as one: the first high sample opens an episode.
        _consecutiveSamples = Math.Max(1, consecutiveSamples);
        _reportInterval = reportInterval ?? DefaultReportInterval;
    }

    /// <summary>
    /// The default re-report cadence while an episode is active, so a
    /// multi-minute render produces a handful of lines rather than one per
    /// sentry tick.
    /// </summary>
    public static readonly TimeSpan DefaultReportInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Feeds one sample — the process's accumulated CPU time and the wall
    /// clock — and returns a report when the monitor has something to say
    /// (episode started, still-in-episode re-report, episode ended), or null
    /// when silence is the right answer. The very first call only seeds the
    /// baseline and always returns null.
    /// </summary>
    public CpuLoadReport? Sample(TimeSpan totalProcessorTime, DateTime utcNow)
    {
        // The first sample has no previous CPU time to diff against, so it only records the
        // baseline.
        if (_lastProcessorTime is not { } previous)
        {
            _lastProcessorTime = totalProcessorTime;
            _lastSampleUtc = utcNow;
            return null;
        }

        var elapsedWallTime = utcNow - _lastSampleUtc;
        // A clock that stood still or stepped back is skipped without touching the baseline, which
        // also avoids dividing by zero below.
        if (elapsedWallTime <= TimeSpan.Zero)
        {
            return null;
        }

        var windowStartUtc = _lastSampleUtc;
        var cpuDelta = totalProcessorTime - previous;

        _lastProcessorTime = totalProcessorTime;
        _lastSampleUtc = utcNow;

        // Cores busy is CPU seconds per wall second: 1.5 s of CPU over 0.5 s of wall time gives
        // 3.0 cores. Clamped at zero so a CPU counter that went backwards never yields a negative
        // load.
        var coresBusy = Math.Max(0d, cpuDelta.TotalSeconds / elapsedWallTime.TotalSeconds);
        // On 8 processors, 3.0 busy cores is 37.5 percent, below the default 50 but over the
        // default 2-core threshold, so the sample still counts as high.
        var machinePercent = coresBusy / _processorCount * 100.0;

        var isSampleHigh = machinePercent >= _highMachinePercent || coresBusy >= _highCores;
        if (!isSampleHigh)
        {
            // Any low sample breaks the streak, so entry needs the full count of consecutive highs
            // again.
            _consecutiveHigh = 0;

            if (!_isInEpisode)
            {
                return null;
            }

            // First back-under sample closes the episode exactly once.
            _isInEpisode = false;
            return new CpuLoadReport(
                IsHigh: false,
                MachinePercent: machinePercent,
                CoresBusy: coresBusy,
                SustainedFor: utcNow - _firstHighUtc);
        }

        _consecutiveHigh++;

        if (_consecutiveHigh == 1)
        {
            // The streak's start is the previous sample's time, not this one, because the first
            // high window began there; SustainedFor therefore covers the whole first window.
            _firstHighUtc = windowStartUtc;
        }

        if (!_isInEpisode)
        {
            if (_consecutiveHigh < _consecutiveSamples)
            {
                return null;
            }

            _isInEpisode = true;
            _lastReportUtc = utcNow;
            return new CpuLoadReport(
                IsHigh: true,
                MachinePercent: machinePercent,
                CoresBusy: coresBusy,
                SustainedFor: utcNow - _firstHighUtc);
        }

        // Re-reports are spaced from the last report, not from the episode start; with the 60 s
        // default and 10 s samples, every sixth high sample reports.
        if (utcNow - _lastReportUtc < _reportInterval)
        {
            return null;
        }

        _lastReportUtc = utcNow;
        return new CpuLoadReport(
            IsHigh: true,
            MachinePercent: machinePercent,
            CoresBusy: coresBusy,
            SustainedFor: utcNow - _firstHighUtc);
    }
}

/// <summary>
/// One report the <see cref="CpuLoadMonitor"/> wants emitted. <paramref name="IsHigh"/>
/// false means an episode just closed (with its total
/// sustained duration); true means an episode just opened or just had its
/// periodic re-report elapse.
/// </summary>
public sealed record CpuLoadReport(
    bool IsHigh,
    double MachinePercent,
    double CoresBusy,
    TimeSpan SustainedFor);
