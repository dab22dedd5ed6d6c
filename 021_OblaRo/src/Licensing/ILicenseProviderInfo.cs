/*
 * Describes one license provider to activation code: which inputs (name, key, password, file,
 * offline codes) it requires and the caption for each, which activation methods it supports, and
 * whether it offers a manage-licenses link or local management. It also reads license info, lists
 * activations and deactivates an installation. GetLicenseInfo returns a nullable dictionary and
 * reports expiry separately through an out flag.
 */
using OblaRo.Collections;

namespace OblaRo.Licensing;

public interface ILicenseProviderInfo
{
    string ProviderName { get; }
    
    Dictionary<string, string>? GetLicenseInfo(LicenseStatus status, out bool isExpired);

    string? GetManageLicensesUrl(ILicenseActivationParameters license);

    bool IsNameRequired { get; }
    bool IsKeyRequired { get; }
    bool IsPasswordRequired { get; }
    bool IsFileRequired { get; }
    bool IsOfflineCodesRequired { get; }
    string KeyCaption { get; }
    string NameCaption { get; }
    string PasswordCaption { get; }
    string OfflineCodesCaption { get; }
    string FileCaption { get; }
    bool HasManageLicensesUrl { get; }
    bool HasLocalLicenseManagement { get; }
    IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; }
    string MaskLicenseKey(string licenseKey);
    bool TryGetActivationParameters(out LicenseActivationParameters param);
    Task<IReadOnlyList<LicenseActivation>> GetActivations(ILicenseActivationParameters param);
    Task Deactivate(ILicenseActivationParameters param, string installationId);
}
