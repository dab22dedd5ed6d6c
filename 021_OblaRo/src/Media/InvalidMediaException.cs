namespace OblaRo.Media;

/// <summary>
/// A media file was found but holds nothing that can be read as media.
/// </summary>
public class InvalidMediaException : MediaException
{
    public InvalidMediaException(string message) : base(message)
    {
    }

    public InvalidMediaException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
