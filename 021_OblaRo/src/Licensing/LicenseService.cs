/*
 * Coordinates licensing across a feature-dependent, ordered set of providers and holds the current
 * Status, falling back to a cached default status. Validate, Activate, Deactivate and DeclineEula
 * each create a token from one shared work operation and run their internal method through it.
 * When Notifier.SetProperty reports that Status changed, the change is logged and a status-changed
 * message is sent. Validation keeps the first active result in provider order. Activation picks a
 * provider by method and, if the server reports activation unavailable, may ask the user and fall
 * back to emergency activation. The last active status is saved to secure storage under one key,
 * and that record drives the two emergency-activation flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.Web;

namespace OblaRo.Licensing;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ILicenseService), typeof(ILicenseKeyProvider) })]
public class LicenseService : ServiceBase, ILicenseService, ILicenseKeyProvider
{
    protected const string OblaroPurchaseUrl = "http://www.vendor-store.example";
    protected const string OblaroPurchasePhone = "(555) 010-0199 option 2";
    // Validate, Activate, Deactivate and DeclineEula each create a token from this operation and
    // run their internal work through it.
    private readonly WorkOperation _licenseOp;
    // Filled on first read of DefaultStatus and reused afterwards.
    private LicenseStatus? _defaultStatus;
    // Stays null until a status is first assigned; until then Status reads DefaultStatus.
    private LicenseStatus? _status;
    private bool _isEmergencyActivationInUse;
    private bool _isEmergencyActivationAvailable;

    public LicenseService(ISecureStorageService storage, IWorkList workList, ISystemInfo systemInfo, IPaths paths,
        INavigationService navigationService, Lazy<IOblaRoContext> oblaRoContext)
        : base(oblaRoContext)
    {
        SecureStorage = storage;
        NavigationService = navigationService;
        _licenseOp = new WorkOperation("Licensing operation", workList);

        // List order matters. ValidateInternal tries providers in this order, and every
        // first-provider lookup searches it the same way: OcLic, then Solo offline, then Solo
        // online, then the emergency override last.
        var providers = new List<LicenseProvider>();
        if (Globals.HasFeature(Feature.Licensing_Provider_OcLic))
        {
            providers.Add(new OcLicLicenseProvider(systemInfo, paths, this));
        }

        if (Globals.HasFeature(Feature.Licensing_Provider_SoloOffline))
        {
            providers.Add(new SoloOfflineLicenseProvider(systemInfo, paths, this));
        }

        if (Globals.HasFeature(Feature.Licensing_Provider_SoloOnline))
        {
            providers.Add(new SoloOnlineLicenseProvider(systemInfo, paths, this));
        }

        if (Globals.HasFeature(Feature.Licensing_Provider_OfflineEmergency))
        {
            providers.Add(new OverrideLicenseProvider(systemInfo, storage, this));
        }

        Providers = providers;
    }

    protected ISecureStorageService SecureStorage { get; }
    protected INavigationService NavigationService { get; }

    // Built once from DefaultProvider. If no provider supports the online, offline-codes or file
    // method, DefaultProvider throws, and so does any Status read made before a status is
    // assigned.
    protected LicenseStatus DefaultStatus
    {
        get
        {
            var status = _defaultStatus;
            if (status is null)
            {
                var provider = DefaultProvider;
                Guard.IsNotNull(provider);

                status = new LicenseStatus(provider);
                _defaultStatus = status;
            }

            return status;
        }
    }

    public LicenseProvider? OfflineProvider
    {
        // Prefers a provider with offline codes, then one with an OcLic file, and gives null when
        // neither is present.
        get { return GetFirstProvider(LicenseActivationMethod.SoloOfflineCodes) ?? GetFirstProvider(LicenseActivationMethod.OcLicFile); }
    }

    public LicenseProvider DefaultProvider
    {
        // Online activation comes first, then the offline choice; if neither exists an exception
        // is thrown instead of returning null.
        get { return GetFirstProvider(LicenseActivationMethod.SoloOnline) ?? OfflineProvider ?? throw new Exception("No license providers found."); }
    }

    ILicenseProviderInfo? ILicenseService.OfflineProvider => OfflineProvider;
    ILicenseProviderInfo ILicenseService.DefaultProvider => DefaultProvider;

    protected static string ActivationStorageKey { get; } = "LastActivation";

    private IReadOnlyList<LicenseProvider> Providers { get; }

    public LicenseStatus Status
    {
        get { return _status ?? DefaultStatus; }
        private set
        {
            // OnLicenseStatusChanged reads Status again, so the new value must be stored before it
            // runs.
            if (Notifier.SetProperty(ref _status, value))
            {
                OnLicenseStatusChanged();
            }
        }
    }

    public ProxySettings Proxy { get; } = new();
    public TimeSpan OfflineGracePeriod { get; } = TimeSpan.FromDays(0);
    public TimeSpan ExpirationGracePeriod { get; } = TimeSpan.FromDays(0);

    public string ActivateByPhoneNumber => OblaroPurchasePhone;
    public string PurchaseUrl => OblaroPurchaseUrl;

    public bool IsEmergencyActivationInUse
    {
        get => _isEmergencyActivationInUse;
        set => Notifier.SetProperty(ref _isEmergencyActivationInUse, value);
    }

    public bool IsEmergencyActivationAvailable
    {
        get => _isEmergencyActivationAvailable;
        set => Notifier.SetProperty(ref _isEmergencyActivationAvailable, value);
    }

    // The key comes from the activation parameters of the provider behind the current status. It
    // is empty when that provider has none or the key is null.
    public string GetLicenseKey(bool mask = false)
    {
        var status = Status;
        if (!status.Provider.TryGetActivationParameters(out var info))
        {
            return string.Empty;
        }

        return info.LicenseKey ?? string.Empty;
    }

    public string GetInstallationId()
    {
        return Status.InstallationId ?? string.Empty;
    }

    // Only the first provider that supports offline codes is asked; with none, the count stays
    // zero and the list is empty.
    public virtual IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
    {
        responseCodeCount = 0;

        var provider = GetFirstProvider(LicenseActivationMethod.SoloOfflineCodes);
        if (provider is not null)
        {
            return provider.GetOfflineRequestCodes(out responseCodeCount);
        }

        return Array.Empty<string>();
    }

    public Task AcceptEula()
    {
        // Status is assigned before saving, so the change message goes out first.
        // SaveLicenseActivation then requires an active status, so accepting while not active
        // fails its guard after Status has already changed.
        var status = Status = Status.SetEulaAccepted(true);

        SaveLicenseActivation(status);

        return Task.CompletedTask;
    }

    public async Task DeclineEula()
    {
        // The EULA-declined copy is taken before deactivating and assigned last. The final Status
        // is therefore the earlier status with acceptance cleared, replacing the status set by
        // deactivation.
        var status = Status.SetEulaAccepted(false);

        using (var token = _licenseOp.CreateToken(false))
        {
            await token.Run(true, DeactivateInternal);
        }

        Status = status;
    }

    public async Task Validate(bool extendedValidation = true)
    {
        using var t = _licenseOp.CreateToken(false);
        await t.Run(s => ValidateInternal(extendedValidation, false, s));
    }

    public async Task Activate(LicenseActivationParameters license)
    {
        using var t = _licenseOp.CreateToken(false);
        await t.Run(license, ActivateInternal);
    }

    public async Task Deactivate()
    {
        using var t = _licenseOp.CreateToken(false);
        await t.Run(false, DeactivateInternal);
    }

    ILicenseProviderInfo? ILicenseService.GetFirstProvider(LicenseActivationMethod method)
    {
        return GetFirstProvider(method);
    }

    protected LicenseStatus ValidateInternal(bool extendedValidation, bool doNotUpdateLicenseStatus, IExecutionStatus s)
    {
        // defaultStatus is the fallback returned when no provider validates as active;
        // validateStatus holds the latest attempt.
        var defaultStatus = DefaultStatus;
        var validateStatus = DefaultStatus;

        try
        {
            // Refreshes the emergency flags from the saved activation before any provider is
            // tried.
            CheckEmergencyActivationStatus();

            foreach (var provider in GetProviders())
            {
                try
                {
                    validateStatus = provider.ValidateLicense(extendedValidation);
                    // The first active result wins, and providers later in the list are not asked.
                    if (validateStatus.IsActive())
                    {
                        Log.Info($"License validated by {provider.ProviderName}");

                        try
                        {
                            // Storage is written only when nothing is saved or the saved record
                            // came from another provider, so revalidating with the same provider
                            // keeps the earlier record and its timestamp.
                            if (!TryLoadLicenseActivation(out var activation) || activation.ProviderName != provider.ProviderName)
                            {
                                SaveLicenseActivation(validateStatus);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A storage failure is logged but does not stop the active status from
                            // being returned.
                            Log.Handle(ex, LogAspect.Licensing);
                        }

                        Globals.LicenseeName = validateStatus.Customer?.DisplayName ?? string.Empty;

                        return validateStatus;
                    }

                    // While the fallback is still Unknown, the first result from a non-emergency
                    // provider that is not plain not-found replaces it. For example, an expired
                    // result lets the caller see why validation failed rather than a bare
                    // not-found.
                    if (defaultStatus.State == LicenseState.Unknown && validateStatus.State != LicenseState.Flag_IsNotFound && provider != GetFirstProvider(LicenseActivationMethod.Emergency))
                    {
                        defaultStatus = validateStatus;
                    }
                }
                catch (Exception ex)
                {
                    // A provider that throws resets the latest attempt to the default, and the
                    // loop goes on to the next provider.
                    validateStatus = DefaultStatus;
                    Log.Handle(ex, LogAspect.Licensing, true);
                }
            }

            validateStatus = defaultStatus;
        }
        finally
        {
            // Runs for the early return of an active status and for exceptions too. An Unknown
            // state is published as not-found, so Status never ends as Unknown here.
            if (validateStatus.State == LicenseState.Unknown)
            {
                validateStatus = validateStatus.SetState(LicenseState.Flag_IsNotFound);
            }

            Status = validateStatus;
        }

        return validateStatus;
    }

    protected async Task ActivateInternal(LicenseActivationParameters license, IExecutionStatus s)
    {
        var status = DefaultStatus;
        try
        {
            Log.Info("Begin license activation...");

            var provider = GetProvider(license);
            status = provider.Activate(license);

            // After a successful activation the license is revalidated with extended checks and
            // marked EULA pending. Nothing is saved here; storage is written by a later validation
            // or by AcceptEula.
            if (status.IsActive())
            {
                status = provider.ValidateLicense(true);
                status = status.AddStateFlag(LicenseState.Flag_IsEulaPending);
            }
            else if (OblaRoContext.ServerStatus.IsLicenseActivationUnavailable())
            {
                var message = @"The license can't be activated at the moment due to a problem with the license server.  However, you can still proceed using Emergency Activation.
                        
OblaRo will activate and be fully functional for 24 hours, then you will be required to enter your License ID and activate online.

Do you want to continue with the 24-hour emergency activation?";

                var dialog = NavigationService.CreateMessageDialog();
                dialog.Configure(message, title: "License Activation Error", yesCaption: "Activate", noCaption: "Cancel", cancelCaption: null);
                dialog.Icon = MessageBoxIcon.Warning;
                dialog.ButtonOrder = MessageBoxButtonOrder.NoCancelYes;
                var result = await dialog.ShowDialog();

                if (result == DialogResult.Yes)
                {
                    // If no emergency provider is configured, status keeps the failed activation
                    // result.
                    var emergency = GetProvider(LicenseActivationMethod.Emergency);
                    if (emergency is not null)
                    {
                        status = emergency.Activate(LicenseActivationParameters.Emergency());
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // After an exception, status keeps the last value assigned, which is DefaultStatus if
            // the provider's Activate threw.
            Log.Handle(ex);
        }
        finally
        {
            // Runs on every path, so the outcome of the attempt is always published as Status.
            Status = status;

            var message = status.DiagnosticCode;
            Log.Info($"License activation result: {status:X8} ({message})");
        }
    }

    protected void DeactivateInternal(bool doNotUpdateLicenseStatus, IExecutionStatus s)
    {
        try
        {
            // Deactivates whichever provider holds the current status, or the default provider; on
            // an exception Status is left as it was.
            var deactivateStatus = GetActiveProvider()
                .Deactivate();

            Status = deactivateStatus;
        }
        catch (Exception ex)
        {
            Log.Handle(ex);
        }
    }

    protected virtual void DeactivateAllInternal(IExecutionStatus status)
    {
        throw new NotImplementedException("Deactivating all licenses in not supported.");
    }

    // A null or future expiry returns true and leaves the state unchanged. A past expiry older
    // than the grace period replaces the whole state with Flag_IsExpired and returns false. A past
    // expiry inside the grace period adds both expiry flags to the existing state and returns
    // true. With the grace period at zero, any past expiry takes the false path.
    protected bool ValidateExpiry(DateTime? expiry, ref LicenseState status)
    {
        if (expiry.HasValue && expiry.Value < DateTime.Now)
        {
            if (expiry.Value < DateTime.Now - ExpirationGracePeriod)
            {
                status = LicenseState.Flag_IsExpired;
                return false;
            }

            status |= LicenseState.Flag_IsExpired | LicenseState.Flag_IsWithinExpiredGracePeriod;
        }

        return true;
    }

    // The finally block sets both flags on every path. With no saved activation or no emergency
    // provider, both become false.
    protected void CheckEmergencyActivationStatus()
    {
        var isOverride = false;
        var isOverridePending = false;

        try
        {
            if (!TryLoadLicenseActivation(out var activation))
            {
                return;
            }

            var overrideProvider = GetProviders(LicenseActivationMethod.Emergency);
            if (overrideProvider.Count == 0)
            {
                return;
            }

            var defaultProvider = DefaultProvider;
            // In use means the saved record came from an emergency provider. Pending means it came
            // from the default provider, and it makes emergency activation available only while
            // the current status is not active.
            isOverride = overrideProvider.Any(e => e.ProviderName == activation.ProviderName);
            if (!isOverride)
            {
                isOverridePending = defaultProvider?.ProviderName == activation.ProviderName;
            }
        }
        finally
        {
            IsEmergencyActivationAvailable = isOverridePending && !Status.IsActive();
            IsEmergencyActivationInUse = isOverride;
        }
    }

    protected bool TryLoadLicenseActivation(out LicenseActivation act)
    {
        return SecureStorage.TryGetObject(ActivationStorageKey, out act);
    }

    protected void SaveLicenseActivation(LicenseStatus status)
    {
        // Only an active status may be saved; the record is stamped with the current local time.
        Guard.IsTrue(status.IsActive());

        var activation = new LicenseActivation(status, DateTime.Now);
        SecureStorage.Set(ActivationStorageKey, activation);
        // The saved record changed, so the emergency flags are recomputed from it.
        CheckEmergencyActivationStatus();
    }

    protected void OnLicenseStatusChanged()
    {
        var status = Status;

        Log.Info($"License status changed: {status.State} ({(int)status.State:X8})");

        // The send is not awaited, so the setter does not wait for subscribers; a faulted send is
        // logged under messaging.
        OblaRoContext.AppMessenger.SendAsync(new LicenseStatusChangedMessage(status))
            .HandleFaulted(LogAspect.Messaging);
    }

    protected IReadOnlyList<LicenseProvider> GetProviders()
    {
        return Providers;
    }

    protected LicenseProvider? GetFirstProvider(LicenseActivationMethod activationMethod)
    {
        return GetProviders()
            .FirstOrDefault(p => p.SupportedActivationMethods.Contains(activationMethod));
    }

    protected List<LicenseProvider> GetProviders(LicenseActivationMethod activationMethod)
    {
        return GetProviders()
            .Where(p => p.SupportedActivationMethods.Contains(activationMethod))
            .ToList();
    }

    // Uses the provider behind the current status when it is in the list, otherwise the default
    // provider.
    protected LicenseProvider GetActiveProvider()
    {
        return GetProviders().FirstOrDefault(p => p == Status.Provider)
               ?? DefaultProvider
               ?? throw new Exception("No license providers found.");
    }

    // Chooses by the method in the parameters when one is given, otherwise the active provider.
    // The result is null when no provider supports the requested method.
    protected LicenseProvider? GetProvider(ILicenseActivationParameters license)
    {
        if (license?.Method is { } method)
        {
            return GetProvider(method);
        }

        return GetActiveProvider();
    }

    protected LicenseProvider? GetProvider(LicenseActivationMethod activationMethod)
    {
        return GetProviders()
            .FirstOrDefault(p => p.SupportedActivationMethods.Contains(activationMethod));
    }
}
