namespace OblaRo.Utils;

/// <summary>
/// A timer that supports asynchronicity.
/// </summary>
/// <remarks>
///   <para>
///     Drift corrects so may not be securate for game systems.
///     https://learn.microsoft.com/en-us/windows/console/timeendperiod
///   </para>
/// </remarks>
public interface ITimer
{
   /// <summary>
   /// Fired right after an asynchronous start.
   /// </summary>
   event EventHandler<EventArgs>? Started;

   /// <summary>
   /// Fired right after an asynchronous stop.
   /// </summary>
   event EventHandler<EventArgs>? Stopped;

   /// <summary>
   /// Fired once the total duration has elapsed.
   ///   <para>
   ///     This is a multi-casted delegate, invoked on a thread-pool thread.
   ///   </para>
   /// </summary>
   event EventHandler<EventArgs>? DurationElapsed;

   /// <summary>
   /// Fired after each interval of elapsed time.
   ///   <para>
   ///     This is a multi-casted delegate, invoked on a thread-pool thread.
   ///   </para>
   /// </summary>
   event EventHandler<TimerEventArgs>? IntervalElapsed;

   /// <summary>
   /// Starts this timer object by setting the <see cref="IsRunning"/> property
   /// value to true.
   /// </summary>
   void Start();

   /// <summary>
   /// Stops this timer object by setting the <see cref="IsRunning"/> property
   /// value to false.
   /// </summary>
   void Stop();

   /// <summary>
   /// Starts the timer asynchronously and raises Started afterwards; the token allows the start to
   /// be cancelled.
   /// </summary>
   Task Start(CancellationToken token);

   /// <summary>
   /// Resets the timer but leaves the interval and start status as-is.
   /// </summary>
   Task Reset();

   /// <summary>
   /// Gets the duration in the timer.
   /// </summary>
   TimeSpan Duration { get; }

   /// <summary>
   /// Gets the elapsed time in the timer.
   /// </summary>
   TimeSpan Elapsed { get; }

   /// <summary>
   /// Gets the remaining time in the timer.
   /// </summary>
   TimeSpan Remaining { get; }

   /// <summary>
   /// Length of each interval between IntervalElapsed events.
   /// </summary>
   TimeSpan Interval { get; }

   /// <summary>
   /// Time elapsed since the last interval boundary; with the interval this gives the remaining
   /// time, e.g. a 2 s interval with 0.5 s elapsed leaves 1.5 s.
   /// </summary>
   TimeSpan ElapsedInCurrentInterval { get; }

   /// <summary>
   /// Time left until the next interval boundary.
   /// </summary>
   TimeSpan RemainingInCurrentInterval { get; }

   /// <summary>
   /// Length of the interval that most recently elapsed.
   /// </summary>
   TimeSpan LastInterval { get; }

   /// <summary>
   /// Number of intervals elapsed since the timer started or was reset.
   /// </summary>
   int ElaspedIntervalCount { get; }

   /// <summary>
   /// Share of the current interval that has elapsed, e.g. 0.5 s of a 2 s interval gives 25
   /// percent.
   /// </summary>
   float PercentElapsedInCurrentInterval { get; }

   /// <summary>
   /// Whether this timer is currently running.
   /// </summary>
   bool IsRunning { get; }

   /// <summary>
   /// Whether at least one interval has elapsed.
   /// </summary>
   bool HasIntervalElapsed { get; }

   /// <summary>
   /// Whether the total duration has elapsed.
   /// </summary>
   bool HasDurationElapsed { get; }

   /// <summary>
   /// Share of the total duration that has elapsed.
   /// </summary>
   float PercentElapsed { get; }
}
