/*
 * Read-only customer details: name, email, organization with its caption, and display name.
 */
namespace OblaRo.Models;

public interface ICustomerInfo
{
    string OrganizationCaption { get; }
    string Organization { get; }
    string Name { get; }
    string Email { get; }
    string DisplayName { get; }
}
