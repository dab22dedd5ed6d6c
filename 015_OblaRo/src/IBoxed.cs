namespace OblaRo;

/// <summary>
/// Represents a structure that can be boxed.
/// </summary>
/// <typeparam name="T">The type of structure to box.</typeparam> 
public interface IBoxed<T>
    where T : struct
{
    /// <summary>
    /// Gets the boxed value.
    /// </summary>
    T Value { get; }
}
