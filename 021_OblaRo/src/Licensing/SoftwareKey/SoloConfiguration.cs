using com.softwarekey.Client.Licensing;

namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
/// The settings the SoftwareKey licences are made with. This build ships no encryption key,
/// product ID or trigger-code seeds, so no licence file or activation code can be read as valid.
/// </summary>
internal static class SoloConfiguration
{
    public static string EncryptionKey => string.Empty;

    public static int ThisProductID => 0;

    /// <summary>
    /// Base address of the licence server's customer pages (installation history). It points at
    /// this machine, where no licence server answers, so those requests fail.
    /// </summary>
    public static string CustomerPagesUrl { get; set; } = "http://localhost/solo/customers/";

    /// <summary>
    /// The application version with the SKU and platform folded into its last part.
    /// </summary>
    public static string ThisProductVersion =>
        $"{Globals.Version.Major}.{Globals.Version.Minor}.{Math.Max(0, Globals.Version.Build)}." +
        SoloVersionEncoding.GetRevision(Globals.Platform.Target, Globals.Sku);

    public static IReadOnlyList<SystemIdentifierAlgorithm> SystemIdentifierAlgorithms { get; } = [];

    /// <summary>
    /// How many identifiers of each type must match for the licence to stay on this system.
    /// </summary>
    public static IReadOnlyDictionary<string, int> ValidationSettings { get; } = new Dictionary<string, int>
    {
        [LicenseIDIdentifierAlgorithm.IdentifierType] = 1,
    };

    public static LicenseValidationOptions ApplicationLicenseValidationOptions { get; } = new()
    {
        RefreshLicenseAttemptFrequency = 7,
        RefreshLicenseRequireFrequency = 30,
        RefreshLicenseRequireWarningPeriod = 5,
    };

    public static int TimeLimitedWarningDays => 14;

    public static int FreshEvaluationDuration => 14;

    public static int RuntimeBackdateThresholdSeconds => 300;

    /// <summary>
    /// No key is shipped, so a manual action session is never stored and reads back as none.
    /// </summary>
    public static string ManualActionKey => string.Empty;

    public static int TriggerCodeSeed => 0;

    public static int RegKey2Seed => 0;
}
