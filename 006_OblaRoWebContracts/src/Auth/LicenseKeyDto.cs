namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// A licence key and the code of the licensing provider that issued it.
/// </summary>
public sealed record LicenseKeyDto(string Key, string Provider);
