namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// Exchanges a signed challenge for an access token bound to <see cref="PublicJwk"/>.
/// </summary>
public sealed record ExchangeToken(
    LicenseKeyDto LicenseKey,
    InstallKeyDto InstallKey,
    string ClientVersion,
    ClientJwk PublicJwk,
    ChallengeProof Proof);
