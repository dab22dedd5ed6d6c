namespace OblaRo.Web.Contracts.Auth;

/// <summary>
/// The installation id and the code of the licensing provider that issued it.
/// </summary>
public sealed record InstallKeyDto(string InstallId, string Provider);
