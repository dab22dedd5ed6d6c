namespace OblaRo.Web;

/// <summary>
/// Raised when a hosted API response is rejected by authentication or
/// authorization.
/// </summary>
public class WebApiAuthException : WebApiException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WebApiAuthException"/> class.
    /// </summary>
    /// <param name="message">The human-readable security failure.</param>
    /// <param name="statusCode">The HTTP status code returned by the API.</param>
    public WebApiAuthException(string message, int statusCode)
        : base(message, statusCode)
    {
    }
}
