/*
 * Counts down a Duration on a background task, firing IntervalElapsed after each Interval and then
 * DurationElapsed, with Started and Stopped around the run. A Stopwatch measures time, and elapsed
 * values are clamped to the duration and interval. Reset stops the run by setting a flag that the
 * loop checks after each wait. Restart rewinds the stopwatch, and the loop's next wake skips
 * firing its interval. Shared flags and the task are changed under one lock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Utils
{
  public class Timer : ITimer
  {
    public Timer(TimeSpan duration, TimeSpan? interval = null)
    {
      _timer = new Stopwatch();
      Duration = duration;
      Interval = interval ?? duration;
    }

    public override string ToString()
    {
      return this.ToDiagnostic(Elapsed, Duration, Interval);
    }

    /// <summary>
    /// Fire-and-forget form: a second call while running does nothing, and faults of the background
    /// task are only logged.
    /// </summary>
    public void Start()
    {
      Task task;
      lock (_syncLock)
      {
        if (IsRunning) { return; }

        task = StartInternal(CancellationToken.None);
      }
      task.HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    public void Stop()
    {
      Reset().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// Awaits the run. Cancellation, whether from the token or from Reset, ends in OnCanceled, and
    /// every exit through this method then resets the timer.
    /// </summary>
    public async Task Start(CancellationToken token)
    {
      try
      {
        Task task;
        lock (_syncLock)
        {
          if (IsRunning) { return; }

          task = StartInternal(token);
        }
        await task;
      }
      catch (OperationCanceledException)
      {
        OnCanceled();
      }
      _ = Reset();
    }

    /// <summary>
    /// Hands back the running task so a caller can await the loop's end. The loop notices _isReset
    /// only after its current wait, so that task may finish up to one interval later.
    /// </summary>
    public Task Reset()
    {
      Task task;
      lock (_syncLock)
      {
        task = _task;
        _timer.Stop();
        _isReset = true;
        _task = null;
      }
      return task ?? Task.CompletedTask;
    }

    /// <summary>
    /// Requires a prior start. While running, it rewinds the stopwatch and makes the loop skip the
    /// interval event for the wait that is in progress.
    /// </summary>
    public void Restart()
    {
      lock (_syncLock)
      {
        Guard.IsTrue(DidStart);

        if (IsRunning)
        {
          _isRestarted = true;
          _timer.Restart();
        }
      }
    }

    public CancellationToken Token { get; protected set; }

    public TimeSpan Duration { get; set; }

    public TimeSpan Elapsed => Constrain(_timer.Elapsed, Duration);

    public TimeSpan Remaining => Constrain(Duration - Elapsed, Duration);

    public TimeSpan Interval { get; set; }

    public TimeSpan ElapsedInCurrentInterval => Constrain(Elapsed - LastInterval, Interval);

    /// <summary>
    /// For example, with Duration 10s, Interval 3s, Elapsed 7s and LastInterval 6s, the interval
    /// has 2s left and the duration 3s, giving 2s. At Elapsed 9.5s with LastInterval 9s, the
    /// duration's 0.5s wins.
    /// </summary>
    public TimeSpan RemainingInCurrentInterval => Min(Remaining, Constrain(Interval - ElapsedInCurrentInterval, Interval));

    public TimeSpan LastInterval { get; private set; }

    public int ElaspedIntervalCount { get; private set; }

    public float PercentElapsed => ((float)(Elapsed.TotalMilliseconds / Duration.TotalMilliseconds)).Constrain(0f, 1f);

    public float PercentElapsedInCurrentInterval
    {
      get
      {
        return ((float)RemainingInCurrentInterval.TotalMilliseconds).IsEquivalent(0f)
          ? 0f
          : (((float)ElapsedInCurrentInterval.TotalMilliseconds / (float)Interval.TotalMilliseconds).Constrain(0f, 1f));
      }
    }

    public event EventHandler<EventArgs> Started;
    public event EventHandler<EventArgs> Stopped;
    public event EventHandler<EventArgs> DurationElapsed;
    public event EventHandler<TimerEventArgs> IntervalElapsed;

    public bool IsRunning => _timer.IsRunning;

    public bool HasIntervalElapsed => RemainingInCurrentInterval <= Tolerance;

    public bool HasDurationElapsed => Remaining <= Tolerance;

    public bool DidStart { get; private set; }

    public bool DidFinish { get; private set; }

    private Task StartInternal(CancellationToken token)
    {
      Token = token;
      DidStart = true;
      _isReset = false;
      _isRestarted = false;

      ThrowIfCancelled();

      _timer.Restart();
      _task = Task.Run(() =>
      {
        Started?.Invoke(this, EventArgs.Empty);
        var timestamp = DateTime.Now;
        try
        {
          ThrowIfCancelled();

          while (!HasDurationElapsed)
          {
            // The event is never set, so WaitOne works as a sleep for the remaining interval that
            // nothing can cut short.
            using (var done = new ManualResetEvent(false))
            {
              done.WaitOne(RemainingInCurrentInterval);
            }

            if (_isRestarted)
            {
              _isRestarted = false;
              continue;
            }

            ThrowIfCancelled();

            LastInterval = Elapsed;
            ElaspedIntervalCount++;

            OnIntervalElapsed();

            var now = DateTime.Now;
            var elapsed = now - timestamp;
            timestamp = now;

            // The span is wall-clock time since the start or since the previous interval event,
            // not stopwatch time.
            IntervalElapsed?.Invoke(this, new TimerEventArgs(elapsed));
          }

          ThrowIfCancelled();

          _timer.Stop();

          DidFinish = true;
          OnDurationElapsed();
          DurationElapsed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
          // Stopped fires on every exit, including cancellation.
          Stopped?.Invoke(this, EventArgs.Empty);
        }
      }, token);

      return _task;
    }

    protected virtual void OnIntervalElapsed() { }
    protected virtual void OnDurationElapsed() { }
    protected virtual void OnCanceled() { }

    private void ThrowIfCancelled()
    {
      Token.ThrowIfCancellationRequested();

      if (_isReset)
      {
        throw new OperationCanceledException();
      }
    }

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => (a < b) ? a : b;
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => (a > b) ? a : b;
    private static TimeSpan Constrain(TimeSpan t, TimeSpan max) => Min(max, Max(TimeSpan.Zero, t));

    private static readonly TimeSpan Tolerance = TimeSpan.FromMilliseconds(1);
    private readonly Stopwatch _timer;
    private readonly object _syncLock = new();
    private Task _task;
    private bool _isReset;
    private bool _isRestarted;
  }
}
