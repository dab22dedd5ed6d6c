// Stand-in for the SoftwareKey SDK (not served here): only the members OblaRo calls.
namespace com.softwarekey.Client.Licensing;

/// <summary>The product a licence is for.</summary>
public class LicenseProduct
{
    public int ProductID { get; set; }

    public string ProductName { get; set; } = string.Empty;
}

/// <summary>The product option a licence was issued under.</summary>
public class LicenseProductOption
{
    public enum ProductOptionType
    {
        Unknown,
        ActivationCode,
        DownloadableLicenseWithTriggerCodeValidation,
        VolumeLicense,
    }

    public ProductOptionType OptionType { get; set; }

    public string OptionName { get; set; } = string.Empty;

    public string? CustomData { get; set; }
}

/// <summary>The customer a licence was issued to.</summary>
public class LicenseCustomer
{
    public string CompanyName { get; set; } = string.Empty;

    public string FirstName { get; set; } = string.Empty;

    public string LastName { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}

/// <summary>How often a licence must be refreshed with the server, in days.</summary>
public class LicenseValidationOptions
{
    public int LicenseValidationOptionID { get; set; }

    public bool RefreshLicenseAlwaysRequired { get; set; }

    public int RefreshLicenseAttemptFrequency { get; set; }

    public int RefreshLicenseRequireFrequency { get; set; }

    public int RefreshLicenseRequireWarningPeriod { get; set; }
}

/// <summary>
/// A licence server web service. This stand-in has no server to call: every request through it
/// fails as an unreachable server's would.
/// </summary>
public abstract class LicenseWebService
{
    public string Url { get; set; } = string.Empty;

    public System.Net.IWebProxy? Proxy { get; set; }

    /// <summary>Milliseconds a request may take.</summary>
    public int Timeout { get; set; } = 100000;
}

public class XmlActivationService : LicenseWebService
{
}

public class XmlLicenseFileService : LicenseWebService
{
}
