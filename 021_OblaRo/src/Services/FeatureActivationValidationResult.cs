namespace OblaRo.Services;

/// <summary>
/// The outcome of validating a feature activation.
/// </summary>
/// <param name="Error">The validation error, or <see cref="FeatureActivationValidationError.None"/>.</param>
public sealed record FeatureActivationValidationResult(FeatureActivationValidationError Error)
{
    /// <summary>
    /// Gets whether the activation is valid.
    /// </summary>
    public bool IsValid => Error == FeatureActivationValidationError.None;
}
