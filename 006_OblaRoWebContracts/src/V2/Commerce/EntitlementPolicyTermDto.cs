namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Represents the set of supported subscription terms for entitlement policies.
/// </summary>
/// <remarks>Use this enumeration to specify the billing period for an entitlement policy. The available values
/// correspond to common subscription cycles: monthly or yearly.</remarks>
public enum EntitlementPolicyTermDto { Monthly, Yearly }
