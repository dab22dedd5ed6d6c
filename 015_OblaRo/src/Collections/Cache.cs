using System.Collections.Concurrent;

namespace OblaRo.Collections;

/// <summary>
/// Keyed cache that evicts the least recently touched entries once the count exceeds MaxCount; keys
/// come from the delegate supplied at construction.
/// </summary>
public class Cache<TItem>
{
	private readonly TryGetCacheKeyDelegate<TItem> _tryGetCacheKey;
	/// <summary>
	/// Defaults to int.MaxValue, so nothing is evicted until a smaller limit is set.
	/// </summary>
	private int _maxCount = int.MaxValue;

	public Cache( TryGetCacheKeyDelegate<TItem> tryGetCacheKey )
	{
		_tryGetCacheKey = tryGetCacheKey;
	}

	private ConcurrentDictionary<CacheKey, CacheEntry<TItem>> Entries { get; } = new();

	protected object SyncLock { get; } = new();

	public void Clear()
	{
		IReadOnlyList<TItem> removed;

		using( TimedLocker.Lock( SyncLock, true ) )
		{
			var list = new List<TItem>();
			// Items are copied under the lock so the removal notification lists exactly what was
			// cleared, and runs after the lock is released.
			list.AddRange( Entries.Values.Select( i => i.Item ) );
			
			removed = list.AsReadOnly();
			
			Entries.Clear();
		}

		OnItemsRemoved( removed );
	}

	public bool Contains( TItem item )
	{
		if( !TryGetCacheKey( item, out var key ) )
			return false;

		using var _ = TimedLocker.Lock( SyncLock, true );

		return Entries.ContainsKey( key );
	}

	/// <summary>
	/// Attempts to get the item assocated with the cache key.
	/// </summary>
	/// <param name="key">The cache key associated with the item to get.</param>
	/// <returns>The item assocated with the cache key.</returns>
	public virtual bool TryGet( CacheKey key, out TItem item )
	{
		// Reads the concurrent dictionary without taking SyncLock; GetOrAdd calls this while
		// already holding the lock.
		if( !Entries.TryGetValue( key, out var entry ) )
		{
			item = default!;
			return false;
		}

		// Refreshing the timestamp on every hit is what makes eviction least recently used rather
		// than oldest inserted.
		entry.Touch();
		item = entry.Item;
		return true;
	}

	/// <summary>
	/// Gets the item assocated with the cache key, or creates
	/// and adds it using the factory method.
	/// </summary>
	/// <param name="key">The cache key associated with the item to get.</param>
	/// <param name="factory">The method used to create the item.</param>
	/// <returns>The item assocated with the cache key.</returns>
	/// <exception cref="InvalidOperationException">
	/// The instance created by the factory does not match the provided key.
	/// </exception>
	public TItem GetOrAdd( CacheKey key, Func<CacheKey, TItem> factory )
	{
		// The whole lookup, create and add sequence holds the lock, so two callers with the same
		// key cannot both run the factory.
		using var _ = TimedLocker.Lock( SyncLock, 1000, true );

		if( TryGet( key, out var item ) )
			return item;

		item = factory( key );

		// Rejects a factory result whose own key differs, since a later Remove or Contains would
		// look it up under the other key.
		if( !TryGetCacheKey( item, out var actual ) || actual.Value != key.Value )
			throw new InvalidOperationException( "Provided key must match generated key." );
		if( !Entries.TryAdd( key, new CacheEntry<TItem>( item ) ) )
			throw new Exception( "Failed to add item to cache." );
		
		OnItemsAdded( [item] );
		// Runs after the add, so a newly added item can itself be evicted at once when MaxCount is
		// zero or negative.
		EnsureMaxCount();

		return item;
	}

	public bool Remove( TItem item )
	{
		if( !TryGetCacheKey( item, out var key ) )
			return false;

		using( TimedLocker.Lock( SyncLock, true ) )
		{
			if( !Entries.TryRemove( key, out _ ) )
				return false;
		}

		OnItemsRemoved( [item] );
		return true;
	}

	public int RemoveAll( Func<TItem, bool> predicate )
	{
		List<KeyValuePair<CacheKey, CacheEntry<TItem>>>? matches = null;
		int count = 0;

		using( TimedLocker.Lock( SyncLock, true ) )
		{
			// The matches are materialised before removal so the dictionary is not changed while
			// the query enumerates it.
			matches = Entries.Where( i => predicate( i.Value.Item ) ).ToList();
			count = matches.Count;
			foreach( var i in matches )
				Entries.Remove( i.Key, out _ );
		}

		if( count > 0 )
			OnItemsRemoved( matches.Select( m => m.Value.Item ).ToList() );

		return count;
	}

	public bool TryGetCacheKey( TItem item, out CacheKey key )
	{
		return _tryGetCacheKey( item, out key );
	}

	protected virtual void OnItemsAdded( IReadOnlyList<TItem> added )
	{
		OnChanged();
	}

	protected virtual void OnItemsRemoved( IReadOnlyList<TItem> removed )
	{
		OnChanged();
	}

	protected virtual void OnChanged()
	{
	}

	private void EnsureMaxCount()
	{
		using var _ = TimedLocker.Lock( SyncLock, true );
		
		// Example: with 105 entries and MaxCount 100, the 5 entries with the oldest timestamps are
		// removed.
		var count = Entries.Count - MaxCount;
		
		if( count > 0 )
		{
			var matches = Entries.OrderBy( v => v.Value.DateTime ).Take( count ).ToList();
			
			foreach( var i in matches )
				Entries.Remove( i.Key, out var _ );
			
			// Unlike the other removal paths, this notification is raised while SyncLock is still
			// held.
			OnItemsRemoved( matches.Select( r => r.Value.Item ).ToList() );
		}
	}
	
	public int MaxCount
	{
		get => _maxCount;
		set
		{
			if( value == _maxCount )
				return;
			
			_maxCount = value;
			EnsureMaxCount();
		}
	}
	
	public int Count => Entries.Count;
	public bool IsEmpty => Count == 0;
}
