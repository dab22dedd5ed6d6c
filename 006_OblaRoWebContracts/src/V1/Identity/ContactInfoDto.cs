namespace OblaRo.Web.Contracts.V1.Identity;

/// <summary>
/// Represents an individual's contact information including their name, organization, and communication details.
/// </summary>
public sealed record ContactInfoDto(
    string FirstName,
    string LastName,
    string Company,
    string Email,
    string Phone,
    string ProviderRef,
    string Provider
);
