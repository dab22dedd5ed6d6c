namespace OblaRo.Graphics.Rendering;

/// <summary>Provides GPU frame-timing measurements for the performance dashboard.</summary>
public interface IGpuTimingSource
{
	/// <summary>Whether GPU timing is currently active (a timed GL frame is in flight).</summary>
	bool IsTiming { get; }

	/// <summary>The most recent timed GL frame number.</summary>
	long CurrentTimedFrame { get; }

	/// <summary>
	/// Attempts to retrieve and consume the pending resolved measurement.  Returns <see
	/// langword="false"/> when no measurement is awaiting collection.
	/// </summary>
	/// <param name="timedFrame">The frame number the measurement applies to.</param>
	/// <param name="nanoseconds">GPU wall-clock of the work between the frame's bracket points.</param>
	bool TryTakeResolved(out long timedFrame, out long nanoseconds);
}
