/*
 * Pairs a notifier operation with a timer started at construction for the buffer span. Task is the
 * value Timer.Start returned. Equivalence is delegated to the operations, with the other
 * throttler's operation as the receiver.
 */
namespace OblaRo.Utils;

public class NotifyThrottler : IEquivalence
{
	public NotifyThrottler(ISender sender, NotifierOperation op, TimeSpan buffer)
	{
		Operation = op;
		Buffer = buffer;
		Timer = new Timer(Buffer);
		Task = Timer.Start(CancellationToken.None);
	}

	public bool IsEquivalent(object other)
	{
		return IsEquivalent(other, Tolerance.DefaultOffset);
	}

	public bool IsEquivalent(object other, Tolerance tolerance)
	{
		return (other as NotifyThrottler)?.Operation.IsEquivalent(Operation, tolerance) ?? false;
	}

	public void Restart(TimeSpan? duration = null)
	{
		if (duration != null)
		{
			Timer.Duration = duration.Value;
			// The interval is clamped so it never exceeds the new duration; for example, an
			// interval of 500ms with a duration of 200ms becomes 200ms.
			Timer.Interval = TimeSpan.FromMilliseconds(Math.Min(Timer.Interval.TotalMilliseconds, duration.Value.TotalMilliseconds));
		}
		Timer.Restart();
	}

	protected Timer Timer { get; }

	public Task Task { get; }
	public TimeSpan Buffer { get; }
	public NotifierOperation Operation { get; }
}
