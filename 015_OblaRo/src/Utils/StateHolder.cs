/*
 * Holds a struct state that changes by compare-and-set under SyncLock. Changed is raised after the
 * lock is released, and only when a set actually happened.
 */
using OblaRo.Extensions;

namespace OblaRo.Utils;

public class StateHolder<TState> : ObservableObject where TState : struct
{
	public event EventHandler? Changed;

	private TState _current;

	public StateHolder()
	{
	}

	public StateHolder(TState initial)
	{
		_current = initial;
	}

	public bool TrySet(TState set)
	{
		// Refuses when the current state already matches the new value, so setting the same value
		// twice raises Changed only once.
		return TrySetIfNot(set, [set]);
	}

	public bool TrySetIf(TState set, params TState[] ifCurrentIsAnyOf)
	{
		using (TimedLocker.Lock(SyncLock, true))
		{
			if (!ifCurrentIsAnyOf.Contains(_current, Comparer)) return false;
			_current = set;
		}
		Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	public bool TrySetIfNot(TState set, params TState[] ifCurrentIsNoneOf)
	{
		using (TimedLocker.Lock(SyncLock, true))
		{
			if (ifCurrentIsNoneOf.Contains(_current, Comparer)) return false;
			_current = set;
		}
		Changed?.Invoke(this, EventArgs.Empty);
		return true;
	}

	public TState Current => _current;
	private IComparer<TState> Comparer => Comparer<TState>.Default;
}
