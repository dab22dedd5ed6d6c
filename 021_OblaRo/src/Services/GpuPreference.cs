namespace OblaRo.Services;

/// <summary>
/// Communicates a GPU <em>preference</em> — never a guarantee — to the renderer.
///
/// Modes:
/// <list type="bullet">
///   <item><description><see cref="GpuPreferenceMode.SystemDefault"/> — let Windows pick.</description></item>
///   <item><description><see cref="GpuPreferenceMode.PowerSaving"/> — prefer the integrated/secondary GPU.</description></item>
///   <item><description><see cref="GpuPreferenceMode.HighPerformance"/> — prefer the discrete GPU.</description></item>
///   <item><description><see cref="GpuPreferenceMode.SpecificAdapter"/> — prefer the adapter named by <c>AdapterId</c>.</description></item>
/// </list>
/// </summary>
/// <param name="Mode">The requested preference mode.</param>
/// <param name="AdapterId">Optional adapter identifier hint.</param>
public readonly record struct GpuPreference(
    GpuPreferenceMode Mode,
    string? AdapterId = null)
{
    /// <summary>
    /// Cached presets leave AdapterId null; the positional constructor can still pair any mode with
    /// any identifier unchecked.
    /// </summary>
    public static GpuPreference SystemDefault { get; } = new(GpuPreferenceMode.SystemDefault);
    public static GpuPreference PowerSaving { get; } = new(GpuPreferenceMode.PowerSaving);
    public static GpuPreference HighPerformance { get; } = new(GpuPreferenceMode.HighPerformance);

    /// <summary>
    /// Builds a preference for a specific adapter. Throws when the
    /// identifier is null, empty or whitespace; the identifier is trimmed
    /// and upper‑cased.
    /// </summary>
    public static GpuPreference Specific(string adapterId)
    {
        // Rejects null, "" and whitespace-only input here, so a SpecificAdapter built through this
        // method never carries an empty identifier.
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterId);
        // Normalised so identifiers that differ only in case or surrounding spaces compare equal
        // under the record's value equality, e.g. " 10de_2204 " becomes "10DE_2204". Invariant
        // casing keeps the result independent of the current culture.
        return new GpuPreference(GpuPreferenceMode.SpecificAdapter, adapterId.Trim().ToUpperInvariant());
    }
}
