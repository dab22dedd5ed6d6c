namespace OblaRo.Web.Contracts.V1.Identity;

/// <summary>
/// Represents metadata related to a user's license, 
/// including its provider details and associated contact information.
/// </summary>
public sealed record LicenseInfoDto(
    string ProviderRef,
    string Provider,
    ContactInfoDto Contact
);
