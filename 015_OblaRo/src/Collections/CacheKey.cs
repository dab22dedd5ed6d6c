/*
 * Wraps the string that identifies one cached item.
 */
namespace OblaRo.Collections;

public struct CacheKey
{
	public CacheKey( string value )
	{
		Value = value;
	}

	public string Value { get; } = string.Empty;
}
