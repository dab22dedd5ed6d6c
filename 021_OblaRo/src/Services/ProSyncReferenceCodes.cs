namespace OblaRo.Services;

/// <summary>
/// Validation for the billing report's "Reference Code" column. The client enforces
/// the relay's 64-character limit up front.
/// </summary>
public static class ProSyncReferenceCodes
{
    /// <summary>Largest reference code the relay accepts, in characters.</summary>
    public const int MaxLength = 64;

    /// <summary>Shown when a code exceeds <see cref="MaxLength"/>.</summary>
    public const string InvalidMessage =
        "The reference code must be 64 characters or fewer.";

    /// <summary>Trimmed, or null when effectively empty (an unused, unsent field).</summary>
    public static string? Normalize(string? code)
    {
        // Whitespace-only and null both normalize to null, so a blank field is treated as unsent.
        var trimmed = code?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>True when the code is empty or fits the relay's limit.</summary>
    public static bool IsValid(string? code)
    {
        var normalized = Normalize(code);
        // The limit applies to the trimmed code, so surrounding spaces never count toward the 64
        // characters.
        return normalized is null || normalized.Length <= MaxLength;
    }
}
