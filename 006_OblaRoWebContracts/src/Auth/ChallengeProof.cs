namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// The challenge nonce and its url-safe base64 signature by the client's key.
/// </summary>
public sealed record ChallengeProof(string Nonce, string Signature);
