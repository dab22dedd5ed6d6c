namespace OblaRo.Media;

/// <summary>
/// Media could not be shown because its source is missing.
/// </summary>
public class MissingMediaException : MediaException
{
    public MissingMediaException(string message) : base(message)
    {
    }

    public MissingMediaException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
