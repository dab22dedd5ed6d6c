namespace OblaRo.Media;

/// <summary>
/// A document page could not be rasterized.
/// </summary>
public class RasterizerException : MediaException
{
    public RasterizerException(string message) : base(message)
    {
    }

    public RasterizerException(string message, Exception innerException) : base(message, innerException)
    {
    }

    public RasterizerException(string message, string path, Exception innerException) : base(message, innerException)
    {
        Path = path;
    }

    /// <summary>
    /// The document's path, or empty when it was read from a stream.
    /// </summary>
    public string Path { get; } = string.Empty;
}
