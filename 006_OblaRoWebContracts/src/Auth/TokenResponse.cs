namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// The bearer token issued for an <see cref="ExchangeToken"/>.
/// </summary>
public sealed record TokenResponse(string AccessToken);
