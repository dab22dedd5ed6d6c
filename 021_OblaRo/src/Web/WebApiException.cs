/*
 * Exception holding a numeric status code with its message; the client passes 0 for an empty
 * reply.
 */
namespace OblaRo.Web;

public class WebApiException : Exception
{
  public WebApiException(string message, int statusCode)
    : base(message)
    => StatusCode = statusCode;

  public WebApiException(string message, int statusCode, Exception innerException)
    : base(message, innerException)
    => StatusCode = statusCode;

  public int StatusCode { get; }
}
