namespace OblaRo.Services;

/// <summary>
/// Validates the Authenticode signature of on-disk files before they are trusted to run or load.
/// </summary>
public interface ISignatureValidator
{
    /// <summary>
    /// Checks every given path; params allows one or several files per call.
    /// </summary>
    bool Validate(params string[] paths);
}
