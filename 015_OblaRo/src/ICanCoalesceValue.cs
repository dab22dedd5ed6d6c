namespace OblaRo;

/// <summary>
/// Represents a type that can be coalesced.
/// </summary>
public interface ICanCoalesceValue<T>
    where T : class
{
    /// <summary>
    /// Tries to coelesce an existing value with a new one.
    /// </summary>
    /// <param name="value"> The new value to add to the existing. </param>
    /// <param name="coalesced"> The resulting coalesced object. </param>
    /// <returns> True if this instance was able to be coalesced. Otherwise, false.
    /// When false, the <paramref name="coalesced"/> is null. </returns>
    bool TryCoalesce(T value, out T coalesced);
}

/// <summary>
/// Represents a type that can be coalesced into a like object.
/// </summary>
/// <typeparam name="T"> The type of value handled by the coalescing object. </typeparam>
public interface ICanCoalesce<T>
    where T : class
{
    /// <summary>
    /// Tries to coelesce an existing value with a new one.
    /// </summary>
    /// <param name="other"> The new value to coalesce into the existing instance. </param>
    /// <returns>
    /// True if the instance was able to be coalesced. Otherwise, false.
    /// </returns>
    bool Coalesce(T other);
}
