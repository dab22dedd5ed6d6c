/*
 * Pairs a cached item with a timestamp that starts at creation and moves to the local current time
 * on each Touch.
 */
namespace OblaRo.Collections;

public class CacheEntry<T>
{
	public CacheEntry( T item ) : this( item, DateTime.Now )
	{
	}

	public CacheEntry( T item, DateTime dateTime )
	{
		Item = item;
		DateTime = dateTime;
	}

	public void Touch()
	{
		DateTime = DateTime.Now;
	}

	public T Item { get; }
	
	public DateTime DateTime { get; set; }
}
