namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// Asks for a nonce that the client then signs to prove it holds its key.
/// </summary>
public sealed record CreateAuthChallenge(LicenseKeyDto LicenseKey);
