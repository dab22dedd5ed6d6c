using System.Diagnostics;
using OblaRo.Logging;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Where a press's time goes: the thread, GC state, and thread-pool state at each mark.
/// </summary>
/// <remarks>
/// Opt-in with OBLARO_INPUT_TRACE set to any non-empty value. A press's marks are written
/// to the log when the next press starts or shortly after the trace window has passed.
/// </remarks>
public static class InputTrace
{
    // Sampled once: an unset variable disables tracing for the whole run.
    private static readonly bool _enabled =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBLARO_INPUT_TRACE"));

    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
    private static System.Collections.Concurrent.ConcurrentQueue<string> _marks =
        new System.Collections.Concurrent.ConcurrentQueue<string>();
    private static long _pressTicks;
    private static int _sequence;

    /// <summary>Whether tracing is on for this run.</summary>
    public static bool IsEnabled => _enabled;

    /// <summary>
    /// Starts a new press's marks, flushing the previous one first. Called from main, so
    /// the elapsed times are from the event's arrival rather than from the task's start.
    /// </summary>
    public static void BeginPress(string source)
    {
        if (!_enabled) {
            return;
        }

        // The outgoing press is flushed under its own sequence number before the counter advances
        // to the new press.
        int previous = Volatile.Read(ref _sequence);
        Flush(previous);

        int sequence = Interlocked.Increment(ref _sequence);
        var marks = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // A fresh queue is swapped in, so marks recorded after this point belong to the new press.
        // The timer below checks this reference to see whether a later press has replaced it.
        _marks = marks;
        Volatile.Write(ref _pressTicks, Stopwatch.GetTimestamp());
        Record(0, $"press on {source}");

        // The extra 200 ms past the window gives the last marks time to land before the delayed
        // flush.
        Task.Delay(Window + TimeSpan.FromMilliseconds(200)).ContinueWith(
            _ => {
                // The delayed flush runs only if no newer press has started. Otherwise BeginPress
                // has already flushed these marks.
                if (ReferenceEquals(marks, _marks)) {
                    Flush(sequence);
                }
            },
            TaskScheduler.Default);
    }

    /// <summary>Appends a mark with the time since the current press.</summary>
    public static void Mark(string stage)
    {
        if (!_enabled) {
            return;
        }

        long pressTicks = Volatile.Read(ref _pressTicks);
        // A zero timestamp means no press has begun yet, so there is no reference point to measure
        // from.
        if (pressTicks == 0) {
            return;
        }

        var elapsed = TimeSpan.FromSeconds(
            (Stopwatch.GetTimestamp() - pressTicks) / (double)Stopwatch.Frequency);
        // Marks arriving after the window are dropped, because the delayed flush may already have
        // run.
        if (elapsed > Window) {
            return;
        }

        Record(elapsed.TotalMilliseconds, stage);
    }

    private static void Record(double ms, string text)
    {
        var gcPause = GC.GetTotalPauseDuration();
        _marks.Enqueue(
            $"t={ms,8:0.0} ms  thread {Environment.CurrentManagedThreadId,3}  " +
            $"gc {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)} " +
            $"pause {gcPause.TotalMilliseconds:0} ms  " +
            $"pool {ThreadPool.ThreadCount}/{ThreadPool.PendingWorkItemCount}  {text}");
    }

    private static void Flush(int sequence)
    {
        var marks = _marks;
        // An empty queue writes nothing, which covers the first press and a press that has already
        // been flushed.
        if (marks.IsEmpty) {
            return;
        }

        var builder = new System.Text.StringBuilder();
        builder.Append("[input-trace #").Append(sequence).Append("] ").Append(marks.Count).Append(
            " marks (columns: time since press, managed thread, GC counts gen0/gen1/gen2, total GC pause so far, pool threads/pending)");
        while (marks.TryDequeue(out string? line)) {
            builder.AppendLine().Append(line);
        }

        Log.Info(builder.ToString(), LogAspect.App_Performance);
    }
}
