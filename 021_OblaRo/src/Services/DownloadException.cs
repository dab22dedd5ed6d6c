namespace OblaRo.Services;

/// <summary>
/// Thrown when a file (an update, help or showcase content) could not be downloaded.
/// </summary>
public class DownloadException : Exception
{
    public DownloadException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
