namespace OblaRo;

/// <summary>
/// Exposes methods to define equalivalency between objects.
/// </summary>
public interface IEquivalence
{
    /// <summary>
    /// The overload without a tolerance leaves the tolerance used to the implementer.
    /// </summary>
    bool IsEquivalent(object? other);

    bool IsEquivalent(object? other, Tolerance tolerance);
}
