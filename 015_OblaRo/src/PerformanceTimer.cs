/*
 * Times sections of code and logs the time between marked points, tagged with the caller's member,
 * file and line. When neither a debugger is attached nor performance logging is on, Create returns
 * one shared disabled timer; its methods all return at once because it has no stopwatch. Start and
 * Stop wrap a run. Mark logs the time since the previous mark when it exceeds MinLogDurationMs.
 * Each Stop records its run, so MarkAccumulated can report the total and the average.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo;

public class PerformanceTimer
{
    private readonly List<TimeSpan>? _runs;
    private readonly Stopwatch? _sw;
    private readonly string _id;
    private TimeSpan _lastMarkTime;
    private int _lastMarkLine;
    private string? _lastMarkFilePath;
    private bool _didMarkStart;

    public static PerformanceTimer StartNew(string? name = null, int minLogDurationMs = 1000, [CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
        => Create(true, name, minLogDurationMs, memberName, filePath, lineNumber);

    public static PerformanceTimer Create(bool start, string? name = null, int minLogDurationMs = 1000, [CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        // If nothing is listening then don't pay the cost of a timer.
        if (!IsPerformanceLoggingEnabled)
            return DisabledTimer;

        var timer = new PerformanceTimer(name, minLogDurationMs, isEnabled: true);
        if (start)
            timer.Start(true, memberName, filePath, lineNumber);
        else
        {
            // When the timer is not started, the creation site is stored as the previous mark, so
            // a first Mark can refer back to this line.
            timer._lastMarkLine = lineNumber;
            timer._lastMarkFilePath = filePath;
        }
        return timer;
    }

    private static PerformanceTimer DisabledTimer { get; } = new PerformanceTimer(null, 1000, isEnabled: false);

    private PerformanceTimer(string? name, int minLogDurationMs, bool isEnabled)
    {
        this.Name = name ?? string.Empty;
        this.MinLogDurationMs = minLogDurationMs;
        // The last four hex digits of the hash code, used to tell timers apart in log lines.
        _id = GetHashCode().ToString("X8").Substring(4);

        // Optimization. If performance logging isn't enabled then we don't need any of the timers.
        if (isEnabled)
        {
            _sw = new Stopwatch();
            _runs = [];
        }
    }

    public string Name { get; }

    public bool IsEnabled => _sw != null;

    public double Milliseconds => _sw?.Elapsed.TotalMilliseconds ?? 0;

    public int MinLogDurationMs { get; }

    public void Stop([CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        if (!IsEnabled)
            return;

        _sw!.Stop();
        // The run length is kept before the reset below. _runs is never cleared, so
        // MarkAccumulated sees every run.
        _runs?.Add(_sw.Elapsed);

        if (_didMarkStart)
            Mark("Stopped", memberName, filePath, lineNumber);

        _sw.Reset();
        _lastMarkTime = default;
        _lastMarkFilePath = null;
        _lastMarkLine = 0;
    }

    public void Start(bool mark = false, [CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        if (!IsEnabled)
            return;

        _sw!.Start();

        if (mark)
        {
            _didMarkStart = true;
            Mark("Started", memberName, filePath, lineNumber);
        }
    }

    public void Mark(string? message = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        if (!IsEnabled)
            return;

        // Use Elapsed for absolute time (doesn't reset) and Delta for period elapsed since last Mark.
        var abs = _sw!.Elapsed;
        string absTime = FormatTime(abs);

        // Example: previous mark at 1.2 s, now 3.5 s. The interval of 2.3 s gives prefix "! " and
        // delta "+ 2.3 s ", and it is logged because 2300 exceeds the default 1000 ms.
        var interval = abs - _lastMarkTime;
        string delta = "+ " + FormatTime(interval);

        string prefix = interval.TotalSeconds >= 10 ? "!!" : interval.TotalSeconds >= 1 ? "! " : "  ";

        // The prior line is dropped when this mark comes from a different file than the previous
        // one.
        if (_lastMarkFilePath != filePath)
            _lastMarkLine = 0;

        if (interval.TotalMilliseconds > MinLogDurationMs)
            Log($"{prefix}{delta, 10} {absTime, 8} {message}", memberName, filePath, lineNumber, _lastMarkLine);

        // State moves on even when nothing was logged, so each interval runs from the previous
        // mark, not from the last logged one.
        _lastMarkTime = abs;
        _lastMarkFilePath = filePath;
        _lastMarkLine = lineNumber;
    }

    public void MarkAccumulated(string? message = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? filePath = null, [CallerLineNumber] int lineNumber = 0)
    {
        if (!IsEnabled || _runs!.Count == 0)
            return;

        // Example: runs of 400, 500 and 600 ms total 1500 ms, shown as "+ 1.5 s " with Each "500
        // ms" and prefix "! ". The threshold here is a fixed one second, not MinLogDurationMs.
        long totalTicks = _runs.Select(r => r.Ticks).DefaultIfEmpty().Sum();
        var totalTime = TimeSpan.FromTicks(totalTicks);
        string eachTime = FormatTime(TimeSpan.FromTicks(totalTicks / _runs.Count));
        string deltaTime = "+ " + FormatTime(totalTime);
        string prefix = totalTime.TotalSeconds >= 10 ? "!!" : totalTime.TotalSeconds >= 1 ? "! " : "  ";

        if (totalTime.TotalSeconds > 1)
            Log($"{prefix}{deltaTime, 10} Each: {eachTime} Count: {_runs.Count}", memberName, filePath, lineNumber);
    }

    private void Log(string message, string? memberName, string? filePath, int lineNumber, int priorLineNumber = 0)
    {
        if (!IsEnabled)
            return;

        var status = _sw!.IsRunning ? "running" : "stopped";
        var tid = Thread.CurrentThread.ManagedThreadId;
        var fullMessage = $"[Timer {_id} ({tid})]: {message} - {Name} ({status})";

        // With a debugger attached, nothing reaches OblaRo.Log.
        if (Guard.IsDebuggerAttached)
        {
            _ = priorLineNumber > 0 ? $"{priorLineNumber}-{lineNumber}" : $"{lineNumber}";
        }
        else
        {
            OblaRo.Log.Info(fullMessage, LogAspect.App_Performance, memberName, filePath, lineNumber);
        }

    }

    /// <summary>
    /// Values in seconds end in a space, so both units take two characters. Examples: 12345 ms
    /// gives "12 s ", 2500 gives "2.5 s ", 42.7 gives "43 ms", 0.123 gives "0.12 ms".
    /// </summary>
    private static string FormatTime(TimeSpan time)
    {
        double ms = time.TotalMilliseconds;

        if (ms >= 10000)
            return $"{ms / 1000d:N0} s ";
        else if (ms >= 1000)
            return $"{ms / 1000d:0.0} s ";
        else if (ms >= 10)
            return $"{ms:0} ms";
        else if (ms >= 1)
            return $"{ms:0.#} ms";
        else
            return $"{ms:0.##} ms";
    }

    /// <summary>
    /// Checked only in Create, so a timer made while this is false stays disabled for its whole
    /// life.
    /// </summary>
    public static bool IsPerformanceLoggingEnabled =>
        Guard.IsDebuggerAttached
        || OblaRo.Log.IsEnabled(LogAspect.App_Performance);
}
