namespace OblaRo;

/// <summary>
/// Represents an object that can create itself.
/// </summary>
/// <typeparam name="T">The type of object that is created.</typeparam>
public interface ICanCreate<T>
{
    /// <summary>
    /// Creates a new object.
    /// </summary>
    /// <returns>The newly created object.</returns>
    T Create();
}
