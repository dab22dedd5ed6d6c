/*
 * Grants a short, hardware-bound emergency license kept in secure storage instead of in a file.
 * Activate stores the machine's hardware fingerprint and an expiry one day ahead under a key named
 * after the class, and ValidateLicense reads that record back and compares both parts against this
 * machine and the current time. Deactivate clears the record, so the following validation reports
 * NotFound.
 */
using OblaRo.Services;
using OblaRo.IO;
using OblaRo.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OblaRo.Licensing;

public class OverrideLicenseProvider : LicenseProvider
{
    private static readonly string LicenseType = "Emergency Activation";
    // (duration of emergency activation)
    private static readonly TimeSpan LicenseDuration = TimeSpan.FromDays(1);

    private string HardwareFingerprint { get; }

    /// <summary>
    /// The key is the runtime type name, so a subclass would read and write its own record.
    /// </summary>
    private string StorageKey => GetType().Name;
    private ISecureStorageService SecureStorage { get; }

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; } =
    [
        LicenseActivationMethod.Emergency,
    ];

    public OverrideLicenseProvider(ISystemInfo systemInfo, ISecureStorageService storage, ILicenseService licenseService) :
        base(systemInfo, licenseService)
    {
        SecureStorage = storage;

        HasLocalLicenseManagement = false;
        IsPasswordRequired = false;

        HardwareFingerprint = systemInfo.HardwareFingerprint;
    }

    public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
    {
        if (status.Provider != this)
            throw new ArgumentException("Provider mismatch.");

        var info = new Dictionary<string, string>
        {
            { "Subscription", status.LicenseType ?? string.Empty }
        };

        if (status.TryGetExpirationDateFriendly(out var expiraction, out var expirationDate, out isExpired))
            info.Add("Expires", expiraction);

        return info;
    }

    public override LicenseStatus ValidateLicense(bool extendedValidation)
    {
        var fingerprint = "";
        var dateIso = "";

        if (!SecureStorage.Exists(StorageKey))
            return new LicenseStatus(this, LicenseState.Flag_IsNotFound);

        try
        {
            if (SecureStorage.TryGet(StorageKey, out var text))
            {
                // The stored text must split into exactly two non-empty lines; any other shape
                // leaves the fingerprint empty, which never matches, and the result falls through
                // to an invalid status.
                var data = text!.Split([Str.Nl], StringSplitOptions.RemoveEmptyEntries);
                if (data.Length == 2)
                {
                    fingerprint = data[0];
                    dateIso = data[1];
                }

                // The fingerprint comparison ignores case.
                var hasFingerprint = string.Equals(HardwareFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase);
                var hasExpirationDate = DateTime.TryParse(dateIso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expirationDate);

                // check if fingerprint and expiration date are valid
                if (hasFingerprint && hasExpirationDate)
                {
                    // convert expiration date to local time
                    expirationDate = expirationDate.ToLocalTime();
                    // TimeSpan.Days truncates toward zero, so an expiry 20 hours in the past gives
                    // Days of 0 and still counts as activated; expiry status begins only once a
                    // full day has passed.
                    var span = expirationDate - DateTime.Now;

                    var customerName = "n/a";
                    // check if license expiration date is in the future
                    if (span.Days < 0)
                    {
                        // check if grace period has passed
                        if (span.Days < -LicenseService.ExpirationGracePeriod.Days)
                            return new LicenseStatus(this, LicenseState.Flag_IsExpired, customerName, LicenseType, expirationDate);

                        return new LicenseStatus(this, LicenseState.Activated_ExpiredButWithinGracePeriod, customerName, LicenseType, expirationDate);
                    }
                    else
                    {
                        return new LicenseStatus(this, LicenseState.Flag_IsActivated, customerName, LicenseType, expirationDate);
                    }
                }
            }
        }
        catch { }

        // Reached on any parse failure, fingerprint mismatch, unreadable entry, or exception
        // swallowed above.
        return new LicenseStatus(this, LicenseState.Flag_IsLicenseFileInvalid);
    }

    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
        // The activation parameters are ignored, and each call overwrites the stored record with
        // an expiry of now plus one day.
        CreateOverride(DateTime.Now + LicenseDuration);
        return ValidateLicense(true);
    }

    public override LicenseStatus Deactivate()
    {
        // Clearing the key makes the following validation return NotFound.
        SecureStorage.Clear(StorageKey);
        return ValidateLicense(true);
    }

    private void CreateOverride(DateTime expirationDate)
    {
        // text: "<hardware-fingerprint>\n<iso-date>"
        var text = HardwareFingerprint + Str.Nl + expirationDate.ToIso8601(true);
        // Stored as the fingerprint, a newline, and then the ISO-8601 expiry, matching the
        // two-part split in ValidateLicense.
        SecureStorage.Set(StorageKey, text);
    }
}
