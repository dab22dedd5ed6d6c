namespace OblaRo.Collections;

/// <summary>
/// A method that tries to get the cache key of an item.
/// </summary>
public delegate bool TryGetCacheKeyDelegate<TItem>(TItem item, out CacheKey key);
