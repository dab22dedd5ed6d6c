// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
namespace com.softwarekey.Client.Licensing;

/// <summary>
/// A copy of a licence kept elsewhere on the system.
/// </summary>
public class LicenseAlias
{
    public DateTime LastUpdated { get; init; } = DateTime.MinValue;

    public string Contents { get; init; } = string.Empty;

    /// <summary>
    /// The most recently updated alias; one with a LastUpdated of MinValue when there is none.
    /// </summary>
    public static LicenseAlias GetMostCurrentAlias(IEnumerable<LicenseAlias> aliases) =>
        aliases.MaxBy(a => a.LastUpdated) ?? new LicenseAlias();
}
