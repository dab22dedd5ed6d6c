// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
// It answers as a licence server that cannot be reached would leave a client: no licence file
// loads, and every activation, refresh and deactivation fails with LicenseError.ServerInaccessible.
namespace com.softwarekey.Client.Licensing;

/// <summary>
/// A licence read from a licence file.
/// </summary>
public class License
{
    public License(string encryptionKey, bool useMachineIdentifier, bool includeMacAddress,
        int thisProductID, string thisProductVersion, IEnumerable<SystemIdentifierAlgorithm> systemIdentifierAlgorithms)
    {
        ThisProductID = thisProductID;
        ThisProductVersion = thisProductVersion;
        CurrentIdentifiers = systemIdentifierAlgorithms.SelectMany(a => a.GetIdentifier()).ToList();
    }

    /// <summary>Reads the licence file at <paramref name="path"/>; none loads here.</summary>
    public bool LoadFile(string path) => Load(string.Empty);

    /// <summary>Reads licence content; none loads here.</summary>
    public bool Load(string content)
    {
        LastError = new LicenseError(LicenseError.LicenseNotLoaded);
        return false;
    }

    protected bool ActivateInstallationLicenseFile(int licenseId, string password, XmlActivationService service, ref string licenseContent) =>
        Unreachable(service);

    protected bool DeactivateInstallation(XmlActivationService service) => Unreachable(service);

    protected bool RefreshLicense(XmlLicenseFileService service, ref string licenseContent) => Unreachable(service);

    private bool Unreachable(LicenseWebService service)
    {
        LastError = new LicenseError(LicenseError.ServerInaccessible);
        return false;
    }

    public LicenseError LastError { get; set; } = new(0);

    public int ThisProductID { get; }

    public string ThisProductVersion { get; }

    public int LicenseID { get; set; }

    public string InstallationID { get; set; } = string.Empty;

    public string InstallationName { get; set; } = string.Empty;

    public string LicenseeName { get; set; } = string.Empty;

    public string ActivationPassword { get; set; } = string.Empty;

    public int TriggerCode { get; set; }

    public DateTime EffectiveStartDate { get; set; }

    public DateTime EffectiveEndDate { get; set; }

    public DateTime SignatureDate { get; set; }

    public DateTime UserDefinedDate1 { get; set; }

    public LicenseProduct Product { get; } = new();

    public LicenseProductOption ProductOption { get; } = new();

    public LicenseCustomer Customer { get; } = new();

    public LicenseValidationOptions LicenseValidationOptions { get; } = new();

    public List<SystemIdentifier> CurrentIdentifiers { get; }

    public List<SystemIdentifier> AuthorizedIdentifiers { get; } = [];

    public List<LicenseAlias> Aliases { get; } = [];
}

/// <summary>
/// A licence the client writes itself, with copies (aliases) kept elsewhere on the system. This
/// stand-in writes neither: no licence it could produce would be genuine.
/// </summary>
public class WritableLicense : License
{
    public WritableLicense(string encryptionKey, bool useMachineIdentifier, bool includeMacAddress,
        int thisProductID, string thisProductVersion, IEnumerable<SystemIdentifierAlgorithm> systemIdentifierAlgorithms)
        : base(encryptionKey, useMachineIdentifier, includeMacAddress, thisProductID, thisProductVersion, systemIdentifierAlgorithms)
    {
    }

    protected void CheckAliases(out int aliasCount, out int validAliasCount)
    {
        aliasCount = 0;
        validAliasCount = 0;
    }

    protected bool WriteAliasToLicenseFile(LicenseAlias alias, string path) => false;

    protected void WriteAliases(out int aliasWriteCount, out int aliasWriteOkCount) =>
        WriteAliases(out aliasWriteCount, out aliasWriteOkCount, false);

    protected void WriteAliases(out int aliasWriteCount, out int aliasWriteOkCount, bool forceUpdates)
    {
        aliasWriteCount = 0;
        aliasWriteOkCount = 0;
    }

    protected bool WriteLicenseFile(string path) => false;
}
