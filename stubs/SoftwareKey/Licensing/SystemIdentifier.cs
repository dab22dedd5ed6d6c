// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
namespace com.softwarekey.Client.Licensing;

/// <summary>
/// One fact that identifies a system (its name, a licence ID, ...), named by its type.
/// </summary>
public class SystemIdentifier(string type, string value)
{
    public string Type { get; } = type;

    public string Value { get; } = value;
}

/// <summary>
/// Reads identifiers of one type from this system.
/// </summary>
public abstract class SystemIdentifierAlgorithm
{
    public abstract List<SystemIdentifier> GetIdentifier();
}

/// <summary>
/// Identifies a volume licence by its licence ID instead of the machine.
/// </summary>
public class LicenseIDIdentifierAlgorithm : SystemIdentifierAlgorithm
{
    public const string IdentifierType = "LicenseID";

    public override List<SystemIdentifier> GetIdentifier() => [];

    public List<SystemIdentifier> GetIdentifier(int licenseId) =>
        [new SystemIdentifier(IdentifierType, licenseId.ToString(System.Globalization.CultureInfo.InvariantCulture))];
}
