namespace OblaRo.Settings;

/// <summary>
/// The edition of the application a build or a licence is for: a name ("retail") and a one-digit
/// code.
/// </summary>
public sealed record Sku(string Name, int Code) : IEquivalence
{
    public static Sku Empty { get; } = new(string.Empty, 0);

    public bool IsEmpty => Code == 0 && string.IsNullOrEmpty(Name);

    /// <summary>
    /// Whether <paramref name="name"/> names this SKU, ignoring case.
    /// </summary>
    public bool IsNameMatch(string? name) =>
        !string.IsNullOrWhiteSpace(name) && string.Equals(Name, name.Trim(), StringComparison.OrdinalIgnoreCase);

    public bool IsEquivalent(object? other) => IsEquivalent(other, Tolerance.None);

    public bool IsEquivalent(object? other, Tolerance tolerance) =>
        other is Sku sku && sku.Code == Code && IsNameMatch(sku.Name);

    public override string ToString() => Name;
}
