/*
 * Provides the base type for license providers. The constructor sets the provider name from the
 * runtime type and sets default captions and requirement flags, which subclasses change through
 * the protected setters. Each virtual operation has a neutral default: an empty activation list,
 * no offline codes, a not-found status and no stored parameters. A subclass therefore overrides
 * only what its activation methods need. Subclasses must declare their supported activation
 * methods and build the license info dictionary, and providers reach the proxy settings through
 * the license service passed in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Licensing;

public abstract class LicenseProvider : ILicenseProviderInfo
{
    protected LicenseProvider(ISystemInfo systemInfo, ILicenseService licenseService)
    {
        // Uses the concrete subclass name, not a fixed string. The license service compares this
        // value with the ProviderName of the saved activation, so renaming a subclass changes
        // which saved record matches it.
        ProviderName = GetType().Name;
        SystemInfo = systemInfo;
        LicenseService = licenseService;
        NameCaption = "Name";
        // Only the name and key captions get text here; the password, file and offline-code
        // captions stay empty until a subclass sets them.
        KeyCaption = "License Key";
        IsPasswordRequired = false;
        IsNameRequired = false;
    }

    protected ILicenseService LicenseService { get; }
    protected ISystemInfo SystemInfo { get; }

    public string KeyCaption { get; protected set; } = string.Empty;
    public string NameCaption { get; protected set; } = string.Empty;
    public string PasswordCaption { get; protected set; } = string.Empty;
    public string FileCaption { get; protected set; } = string.Empty;
    public string OfflineCodesCaption { get; protected set; } = string.Empty;

    public string ProviderName { get; protected set; } = string.Empty;
    /// <summary>
    /// Read through to the owning service on every access, so all providers built by one service
    /// see that service's single ProxySettings instance.
    /// </summary>
    public ProxySettings Proxy => LicenseService.Proxy;

    public bool IsNameRequired { get; protected set; }
    public bool IsKeyRequired { get; protected set; }
    public bool IsPasswordRequired { get; protected set; }
    public bool IsFileRequired { get; protected set; }
    public bool IsOfflineCodesRequired { get; protected set; }
    public bool HasManageLicensesUrl { get; protected set; }
    public bool HasLocalLicenseManagement { get; protected set; }

    public abstract IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }

    public abstract Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired);

    public virtual Task<IReadOnlyList<LicenseActivation>> GetActivations(ILicenseActivationParameters param)
    {
        // Returns a completed task holding an empty array, so callers can await it without a null
        // check.
        return Task.FromResult<IReadOnlyList<LicenseActivation>>(Array.Empty<LicenseActivation>());
    }

    public virtual Task Deactivate(ILicenseActivationParameters param, string installationId)
    {
        throw new NotImplementedException();
    }

    public virtual string? GetManageLicensesUrl(ILicenseActivationParameters license)
    {
        return null;
    }

    /// <summary>
    /// Reports zero response codes along with an empty list; the service passes this output
    /// straight back to its own caller.
    /// </summary>
    public virtual IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
    {
        responseCodeCount = 0;
        return Array.Empty<string>();
    }

    /// <summary>
    /// A not-found result makes the service's validation loop move on to the next provider, and the
    /// service never takes it as the fallback status.
    /// </summary>
    public virtual LicenseStatus ValidateLicense(bool extendedValidation)
    {
        return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
    }

    public virtual LicenseStatus Activate(LicenseActivationParameters param)
    {
        return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
    }

    /// <summary>
    /// Passes only this provider to the status and no explicit state.
    /// </summary>
    public virtual LicenseStatus Deactivate()
    {
        return new LicenseStatus(this);
    }

    public virtual bool TryGetActivationParameters(out LicenseActivationParameters param)
    {
        // Returning false tells the service there is no key to report, so GetLicenseKey yields an
        // empty string.
        param = default;
        return false;
    }

    /// <summary>
    /// Null, empty or whitespace input gives an empty string. Otherwise dashes are removed and the
    /// text is upper-cased, so "ab-cd" becomes "ABCD". A key longer than 50 characters is cut to
    /// its first 50 before the Mask extension runs with 4, Middle and a bullet character.
    /// </summary>
    public virtual string MaskLicenseKey(string? licenseKey)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return string.Empty;
        }

        licenseKey = licenseKey.Replace("-", "")
            .ToUpper();

        if (licenseKey.Length > 50)
        {
            licenseKey = licenseKey.Substring(0, 50);
        }

        return licenseKey.Mask(4, StringMaskPosition.Middle, '•');
    }
}
