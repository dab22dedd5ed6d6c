namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Represents the possible outcomes of an activation attempt in the commerce workflow.
/// </summary>
/// <remarks>Use this enumeration to determine whether an activation operation succeeded or failed. This can be
/// helpful for handling different business logic paths based on activation results.</remarks>
public enum ActivationResultStatusDto { Succeeded, Failed }
