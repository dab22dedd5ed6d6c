namespace OblaRo.Web;

/// <summary>Signals an HTTP 403 wallet-membership rejection from the API.</summary>
public class WebApiWalletAccessException : WebApiException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="WebApiWalletAccessException"/> class.
    /// </summary>
    /// <param name="message">Durable summary of the rejected operation.</param>
    /// <param name="innerException">Optional server-specific rejection cause.</param>
    public WebApiWalletAccessException(string message, Exception? innerException = null)
        : base(message, 403, innerException)
    {
    }
}
