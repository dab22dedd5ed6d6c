namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// The client's public key as a JSON Web Key; serialized camelCase these become the standard
/// kty, crv, x and y members.
/// </summary>
public sealed record ClientJwk(string Kty, string Crv, string X, string Y);
