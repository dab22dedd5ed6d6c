namespace OblaRo.Web.Contracts.V2.Commerce;

/// <summary>
/// Represents the possible reasons for a failed activation operation.
/// </summary>
/// <remarks>Use this enumeration to determine the cause of activation failure in commerce-related operations.
/// Each value indicates a specific failure scenario, which can be used for error reporting, diagnostics, or application
/// logic to handle different failure cases appropriately.</remarks>
public enum ActivationFailureReasonDto { None, InsufficientFunds, Error }
