namespace OblaRo.Web.Contracts.V1.Identity;

/// <summary>
/// Represents the kind of principal entity associated with an identity.
/// </summary>
/// <remarks>Use this enumeration to distinguish between different types of principals, such as users,
/// organizations, licenses, or installs. This can be useful when handling identity-related operations or data
/// transfers.</remarks>
public enum PrincipalKindDto { Org, User, License, Install }
