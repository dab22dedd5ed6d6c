namespace OblaRo;

/// <summary>
/// Represents a object that can be <see langword="null"/> conceptually.
/// </summary>
public interface ICanBeEmpty
{
    /// <summary>
    /// Gets a value indicating whether this object is empty.
    /// </summary>
    bool IsEmpty { get; }
}
