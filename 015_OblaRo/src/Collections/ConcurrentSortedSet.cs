/*
 * Guards a SortedSet with one private lock, so each add, remove, lookup or clear runs alone, and
 * the Try methods report whether the set actually changed.
 */
namespace OblaRo.Collections;

public class ConcurrentSortedSet<T>
{
	private readonly object _syncRoot;

	public ConcurrentSortedSet()
	{
		_syncRoot = new object();
	}

	private readonly SortedSet<T> _set = new();

	public bool TryAddRange( IEnumerable<T> items )
	{
		using var _ = TimedLocker.Lock( _syncRoot, false );
		var final = false;

		foreach( var i in items )
		{
			if( _set.Contains( i ) )
				continue;

			// Turns true once any item is newly added; items already present are skipped, so empty
			// or all-duplicate input returns false.
			final = true;
			_set.Add( i );
		}

		return final;
	}
	
	public bool TryAdd( T item )
	{
		using var _ = TimedLocker.Lock( _syncRoot, false );

		if( _set.Contains( item ) )
			return false;

		_set.Add( item );
		return true;
	}

	public bool TryRemove( T item )
	{
		using( TimedLocker.Lock( _syncRoot, false ) )
		{
			if( !_set.Contains( item ) )
				return false;

			_set.Remove( item );
		}

		return true;
	}

	public bool Contains( T item )
	{
		using var _ = TimedLocker.Lock( _syncRoot, false );
		return _set.Contains( item );
	}

	public void Clear()
	{
		using var _ = TimedLocker.Lock( _syncRoot, false );
		_set.Clear();
	}
}
