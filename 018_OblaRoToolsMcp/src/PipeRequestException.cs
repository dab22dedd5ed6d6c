namespace OblaRo.Tools.Mcp;

/// <summary>OblaRo answered a request with an error, such as "consent-denied", instead of a result.</summary>
public sealed class PipeRequestException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
