/*
 * Wraps OcLicLicenseFile-style signed files in the file-based license provider, activated only by
 * supplying a license file. Its constructor declares that only a file is needed and builds one RSA
 * instance from an embedded public key, which every license object created through CreateLicense
 * receives for signature checks. Activate copies the supplied file into each license folder and
 * revalidates; Deactivate deletes those copies and revalidates. ValidateLicenseInternal turns a
 * loaded license, or the exception from its Validate call, into a LicenseStatus, including a grace
 * period after expiry.
 */
using OblaRo.Services;
using OblaRo.Models;
using OblaRo.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace OblaRo.Licensing;

public class OcLicLicenseProvider : FileLicenseProvider<OcLicLicense>
{
    private readonly RSA Rsa;
    private static readonly string DefaultLicenseFilename = "OblaRo-license.oclic";
    /// <summary>
    /// Base64 text imported by CreateRsa as an RSA public key in ImportRSAPublicKey format.
    /// </summary>
    private static readonly string SharedKey = "MIIBCgKCAQEA4ojls3bVLZaC/mmMm8i92fwEk/wx7uSgD3AYFbVoUzsxkSfmJ+Dm32w2j3M1KCesiXzo6Bteu/k7fCfDtnxBgpF7iRXrS6wzwmIQb27TCilNxESFBf+7pip9ebHTBqlupRhMY/b9bfOdiJQZNRhV2/GTlMyx47HRShy68lrovxqM959sP93r2WpxC+qNdpZDynn5Fp/oDf/s3DB/2rA7JKiMMFiKKsEwJ6QE705hM6izDVGP0AxiUksogag0CKz21tfrVz61aXOzf9cD6UnqpZLKEtKHct9RRiUBRRBWQWkUrU42Rw0lqy9aUkLHZQRzOXZO/GuNegM6ZPQRUW4MHQIDAQAB";

    public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; } =
    [
        LicenseActivationMethod.OcLicFile,
    ];

    public OcLicLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService) :
        base(systemInfo, paths, licenseService)
    {
        IsNameRequired = false;
        IsKeyRequired = false;
        IsPasswordRequired = false;
        HasLocalLicenseManagement = false;
        IsFileRequired = true;
        FileCaption = "License File";
        ProviderName = "License File Provider";

        Rsa = CreateRsa();
    }

    public override Dictionary<string, string> GetLicenseInfo(LicenseStatus status, out bool isExpired)
    {
        // The status must have come from this provider instance; a status from any other provider
        // throws.
        if (status.Provider != this)
            throw new ArgumentException("Provider mismatch.");

        var info = new Dictionary<string, string>();
        // An inactive status yields a single "Not Licensed." entry and always reports isExpired as
        // false.
        if (!status.IsActive())
        {
            info.Add("License", "Not Licensed.");
            isExpired = false;
            return info;
        }

        var customer = status.Customer;
        // Licensee details are shown only when the ShowLicensee feature is on; the organization
        // entry is keyed by its caption, for example "Company" instead of "Organization".
        if (customer != null && Globals.HasFeature_Licensing_ShowLicensee)
        {
            if (!string.IsNullOrWhiteSpace(customer.Name))
                info.Add("Name", customer.Name);
            if (!string.IsNullOrWhiteSpace(customer.Email))
                info.Add("Email", customer.Email);
            if (!string.IsNullOrWhiteSpace(customer.Organization))
                info.Add(customer.OrganizationCaption, customer.Organization);
        }

        // isExpired is set by this call, and the Expires entry is added only when it produces a
        // friendly date.
        if (status.TryGetExpirationDateFriendly(out var expiraction, out var expirationDate, out isExpired))
            info.Add("Expires", expiraction);

        return info;
    }
    
    protected override LicenseStatus ValidateLicenseInternal(OcLicLicense license, bool extendedValidation)
    {
        try
        {
            var licenseFilePath = license?.LicenseFilePath;
            if (licenseFilePath == null || !File.Exists(licenseFilePath))
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound);

            // Validate throws LicenseException for dates, SKU or customer problems; the catch
            // blocks below map those exceptions to a status.
            license!.Validate();
            Log.Info($"Validation: {license.Metadata}");

            var customerInfo = new CustomerInfo()
            {
                OrganizationCaption = license.OrganizationCaption,
                Organization = license.Organization,
                Name = license.Name,
                Email = license.Email
            };

            return new LicenseStatus(this, LicenseState.Flag_IsActivated, null, "License File", license.ExpiresOn, null, null, null, customerInfo, license.Sku);
        }
        catch (LicenseException e)
        {
            // Expired licenses get a grace period counted from midnight of the expiry date: if it
            // were seven days, a license that expired three days ago is still reported as
            // activated but expired within grace.
            if (e.State == LicenseState.Flag_IsExpired)
                if ((license?.ExpiresOn.Date + LicenseService.ExpirationGracePeriod ?? DateTime.MinValue) >= DateTime.Now)
                    return new LicenseStatus(this, LicenseState.Activated_ExpiredButWithinGracePeriod, null, null);

            return new LicenseStatus(this, e.State);
        }
        catch (Exception e)
        {
            // Any other exception, such as an I/O failure, reports the file as invalid and keeps
            // the message.
            return new LicenseStatus(this, LicenseState.Flag_IsLicenseFileInvalid, null, e.Message);
        }
    }

    public override LicenseStatus Activate(LicenseActivationParameters param)
    {
        try
        {
            // This ArgumentException is caught below and returned as an Unknown status with the
            // message rather than thrown to the caller.
            if (param.Method != LicenseActivationMethod.OcLicFile)
                throw new ArgumentException("This provider is unable to activate using the specified method.");

            var licPath = param.LicenseFilePath;
            if (!File.Exists(licPath))
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound);

            // The supplied file is copied under the provider's fixed file name into every license
            // folder, replacing what was there, so the status after activation comes from the
            // copied files.
            foreach (var path in LicenseFolderPaths)
            {
                var fullpath = Path.Combine(path, LicenseFilename);
                FileLicenseHelper.CopyFile(licPath, fullpath, Paths);
            }

            return ValidateLicense(true);
        }
        catch (Exception e)
        {
            return new LicenseStatus(this, LicenseState.Unknown, null, e.Message);
        }
    }

    public override LicenseStatus Deactivate()
    {
        try
        {
            // With no existing license there is nothing to delete, so NotFound is returned without
            // touching any files.
            if (GetLatestLicense() == null)
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound);

            DeleteLicenseFiles();
            return ValidateLicense(true);
        }
        catch (Exception e)
        {
            return new LicenseStatus(this, LicenseState.Unknown, null, e.Message);
        }
    }

    private static RSA CreateRsa()
    {
        var rsa = RSA.Create();
        var keyBytes = Convert.FromBase64String(SharedKey);
        rsa.ImportRSAPublicKey(keyBytes, out _);
        return rsa;
    }

    protected override OcLicLicense CreateLicense(string path)
    {
        return new OcLicLicense(path, Rsa, this);
    }

    protected override string LicenseFilename => DefaultLicenseFilename;
}
