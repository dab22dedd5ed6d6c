namespace OblaRo.Web.Contracts.V1.Commerce;

/// <summary>
/// Represents the available feature kinds used in data transfer objects.
/// </summary>
/// <remarks>Use this enumeration to specify or filter by a particular feature kind in DTOs.</remarks>
public enum FeatureKindDto { ProSync }
