namespace OblaRo.Web;

/// <summary>
/// Resolved web API connection parameters.
/// </summary>
/// <param name="BaseUrl">API origin without a trailing slash.</param>
/// <param name="Issuer">Expected entitlement JWT issuer.</param>
/// <param name="AccessAudience">Expected audience of a runtime access token.</param>
/// <param name="ActivationAudience">
/// Expected audience of an activation token container (and of the inner
/// activation JWT).
/// </param>
/// <param name="SigningPublicKeyPem">
/// SPKI EC P-256 PEM the activation token container is verified with.
/// </param>
public sealed record WebApiEnvironment(
    string BaseUrl,
    string Issuer,
    string AccessAudience,
    string? ActivationAudience,
    string? SigningPublicKeyPem)
{
    /// <summary>
    /// Hosted production API.
    /// </summary>
    public static readonly WebApiEnvironment Production = new(
        BaseUrl: "https://api.vendor.example",
        Issuer: "https://api.vendor.example",
        AccessAudience: "api:oblaro",
        ActivationAudience: "app:OblaRo",
        SigningPublicKeyPem: "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4o1cDziLDfwYiXYVPyaB7PdRaH8w\nP0x9tk030cOn3gzGAswc60JwxjEnn+sU2CF37ywTQkvljwobp7W7uDS/cQ==\n-----END PUBLIC KEY-----");

    /// <summary>
    /// Resolves the environment used at runtime, which is always
    /// <see cref="Production"/>.
    /// </summary>
    public static WebApiEnvironment Resolve()
    {
        // No configuration or environment variable is consulted, so every call returns the same
        // shared static instance. Its positional properties are init-only, so a caller that needs
        // other values must build a copy with a `with` expression, which leaves Production
        // unchanged for all other callers.
        return Production;
    }
}
