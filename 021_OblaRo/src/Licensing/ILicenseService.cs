/*
 * Application-level license operations: validate, activate with given parameters, deactivate,
 * accept or decline the EULA, and produce offline request codes, plus provider lookup by
 * activation method, the current status, grace periods, proxy settings and emergency-activation
 * flags.
 */
using OblaRo.Settings;

namespace OblaRo.Licensing;

public interface ILicenseService
{
    Task Validate(bool extendedValidation = true);
    Task Activate(LicenseActivationParameters license);
    Task Deactivate();

    Task AcceptEula();
    Task DeclineEula();

    /// <summary>
    /// Besides the request codes, it returns responseCodeCount through an out parameter.
    /// </summary>
    IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount);
    ILicenseProviderInfo GetFirstProvider(LicenseActivationMethod activationMethod);

    ILicenseProviderInfo OfflineProvider { get; }
    ILicenseProviderInfo DefaultProvider { get; }
    ProxySettings Proxy { get; }
    LicenseStatus Status { get; }
    string ActivateByPhoneNumber { get; }
    string PurchaseUrl { get; }
    TimeSpan OfflineGracePeriod { get; }
    TimeSpan ExpirationGracePeriod { get; }
    bool IsEmergencyActivationInUse { get; }
    bool IsEmergencyActivationAvailable { get; }
}
