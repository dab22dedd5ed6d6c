using OblaRo.Models;

namespace OblaRo.Licensing;

/// <summary>
/// The customer a licence names.
/// </summary>
public class CustomerInfo : ICustomerInfo
{
    public string OrganizationCaption { get; init; } = "Organization";

    public string Organization { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public string Email { get; init; } = string.Empty;

    /// <summary>
    /// The person's name, else the organization, else the email address.
    /// </summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(Name) ? Name
        : !string.IsNullOrWhiteSpace(Organization) ? Organization
        : Email;
}
