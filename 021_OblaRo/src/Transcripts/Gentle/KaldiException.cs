/*
 * An exception that keeps the worker's raw error text in Error. The public constructor prefixes
 * the message, and the protected one lets subclasses supply their own.
 */
namespace OblaRo.Transcripts.Gentle;

public class KaldiException : Exception
{
    public KaldiException(string kaldiError, Exception? innerException = null)
        : base($"Worker error: {kaldiError}", innerException)
    {
        Error = kaldiError;
    }

    protected KaldiException(string message, string kaldiError, Exception? innerException)
        : base(message, innerException)
    {
        Error = kaldiError;
    }

    public string Error { get; }
}
