namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// The nonce issued for a <see cref="CreateAuthChallenge"/>.
/// </summary>
public sealed record ChallengeResponse(string Nonce);
