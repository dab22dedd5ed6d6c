namespace OblaRo;

/// <summary>
/// Represents an object that is associated with a file system.
/// </summary>
public interface IHasPath
{
    /// <summary>
    /// Gets the path.
    /// </summary>
    string? Path { get; }
}
