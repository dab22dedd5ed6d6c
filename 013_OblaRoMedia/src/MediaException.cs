namespace OblaRo.Media;

/// <summary>
/// Media could not be read, decoded or rendered.
/// </summary>
public class MediaException : Exception
{
    public MediaException(string message) : base(message)
    {
    }

    public MediaException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
