namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Represents the set of possible terms for an entitlement policy.
/// </summary>
/// <remarks>Use this enumeration to specify the duration or type of entitlement policy in DTO objects. The only
/// supported value is <see cref="Monthly"/>, indicating a policy that renews on a monthly basis.</remarks>
public enum EntitlementPolicyTermDto { Monthly }
