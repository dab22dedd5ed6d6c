/*
 * Manages Solo licenses that are activated offline by exchanging codes. GetOfflineRequestCodes
 * produces two numeric request codes from a license bound to the first license path. Activate then
 * passes the license ID, the password and both request and response codes to the writable
 * license's Activate. ValidateLicenseInternal turns a license into a LicenseStatus with expiry and
 * warning flags. Activate validates before activation, to skip re-activating the same ID, and
 * again afterwards to report the result. Deactivate clears stored licenses through RemoveLicense.
 */
using com.softwarekey.Client.Compatibility.ProtectionPLUS4;
using com.softwarekey.Client.Licensing;
using OblaRo.IO;
using OblaRo.Licensing.SoftwareKey;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Collections.Generic;

namespace OblaRo.Licensing
{
    /// <summary>
    /// Uses SoftwareKeyWriteableLicense, whose Activate and RemoveLicense calls carry out this
    /// provider's activation and removal.
    /// </summary>
    public class SoloOfflineLicenseProvider : FileLicenseProvider<SoftwareKeyWriteableLicense>
    {
        public SoloOfflineLicenseProvider(ISystemInfo systemInfo, IPaths paths, ILicenseService licenseService)
            : base(systemInfo, paths, licenseService)
        {
            // Both key and password are marked required, which matches Activate rejecting a
            // non-numeric ID or a blank password; local license management is off here, unlike the
            // online provider.
            ProviderName = "Offline License Provider";
            KeyCaption = "License ID";
            HasLocalLicenseManagement = false;
            PasswordCaption = "Activation Password";
            IsPasswordRequired = true;
            IsKeyRequired = true;
        }

        /// <summary>
        /// Only the offline-codes method is listed, and Activate rejects any other method with an
        /// exception that its catch turns into a status.
        /// </summary>
        public override IReadOnlyList<LicenseActivationMethod> SupportedActivationMethods { get; } =
                new[] { LicenseActivationMethod.SoloOfflineCodes };

        protected override LicenseStatus ValidateLicenseInternal(SoftwareKeyWriteableLicense license, bool extendedValidation)
        {
            try
            {
                // A null license also lands in this branch, because license?.Validate yields null
                // and null is not true.
                if (license?.Validate(extendedValidation) != true)
                {
                    var state = LicenseState.Flag_IsNotFound;
                    // Falls back to Flag_IsNotFound when the license offers no error state, or
                    // when the state it offers counts as active, so a failed validation never
                    // reports an active state.
                    if (license is not null && license.TryGetErrorState(out var errorState))
                    {
                        // Report the specific error state only when it isn't an active one.
                        if (!errorState.IsActive())
                        {
                            state = errorState;
                        }
                    }
                    return new LicenseStatus(this, state, license.GetDiagnosticCode());
                }

                // Check to see if grace period has expired
                var expiryDate = license.EffectiveEndDate;
                // DateTime.MinValue marks a license with no end date. Otherwise one day of slack
                // applies: an end date 12 hours ago still passes, but one 3 days ago is before Now
                // minus 1 day and returns Flag_IsExpired.
                if (license.EffectiveEndDate != DateTime.MinValue && license.EffectiveEndDate < DateTime.Now.AddDays(-1))
                {
                    // Perpetual licenses shows zero
                    // Grace period (aka Flag_IsWithinExpiredWarningPeriod) isn't valid for Solo since it's an unregistered code
                    return new LicenseStatus(this, LicenseState.Flag_IsExpired, license.GetDiagnosticCode());
                }

                // Offline codes give this provider no product details, so the status shows a fixed
                // SKU label and an empty product ID.
                const string sku = "Temporary Activation";
                const string productId = "";

                var licenseState = LicenseState.Flag_IsActivated;

                // A LicenseID of 0 means no ID is known, so "N/A" is shown instead of a masked
                // value.
                string maskedId = (license.LicenseID != 0 ? MaskLicenseKey(license.LicenseID.ToString()) : "N/A");

                if (license.IsTimeLimitedWarningRequired())
                {
                    // Flags are OR-ed, so an active license near its time limit reports both
                    // Flag_IsActivated and the expiry-warning flag.
                    licenseState |= LicenseState.Flag_IsWithinExpiredWarningPeriod;
                }

                return new LicenseStatus(
                    this,
                    licenseState,
                    maskedId,
                    sku,
                    expiryDate,
                    productId,
                    diagnosticCode: license.GetDiagnosticCode(),
                    diagnosticMessage: null);
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as not found, with the full exception text
                // kept as the detailed diagnostic.
                Log.Warning("License validation exception: " + ex.Message, LogAspect.Licensing, ex.ToString());               
                return new LicenseStatus(this, LicenseState.Flag_IsNotFound, license.GetDiagnosticCode(), ex.ToString());
            }
        }

        /// <summary>
        /// Tries each stored license in turn and stops at the first one that RemoveLicense removes.
        /// If no license exists, or none can be removed, it returns LicenseState.Unknown with the
        /// last diagnostic code gathered.
        /// </summary>
        public override LicenseStatus Deactivate()
        {
            SoftwareKeyWriteableLicense? license = null;
            string ?diagnosticCode = null;
            string? diagnosticCodeDetailed = null;

            try
            {
                foreach (var lic in GetAllLicenses())
                {
                    license = lic;
                    var result = license.RemoveLicense();
                    // A single successful removal counts as deactivated, even if other stored
                    // licenses remain.
                    if (result == true)
                    {
                        return new LicenseStatus(this, LicenseState.Flag_IsNotFound);
                    }
                    diagnosticCode = license.GetDiagnosticCode();
                }
            }
            catch (Exception ex)
            {
                diagnosticCode = license.GetDiagnosticCode();
                diagnosticCodeDetailed = ex.ToString();
                if (string.IsNullOrWhiteSpace(diagnosticCode))
                {
                    diagnosticCode = ex.Message;
                }
            }

            // Reached when no removal succeeded. With zero stored licenses, both diagnostic
            // strings are still null.
            return new LicenseStatus(this, LicenseState.Unknown, diagnosticCode, diagnosticCodeDetailed);
        }

        /// <summary>
        /// Validates the inputs, returns early if the same license ID is already active, and
        /// otherwise clears existing licenses before running the offline code exchange.
        /// </summary>
        public override LicenseStatus Activate(LicenseActivationParameters param)
        {
            SoftwareKeyWriteableLicense ?license = null;
            try
            {
                var licenseId = 0;
                var password = param.Password;
                // Throws rather than returning, so the catch below builds the status from any
                // error state the license reports.
                if (!int.TryParse(param.LicenseKey, out licenseId) || string.IsNullOrWhiteSpace(password))
                {
                    throw new ArgumentException("Invalid license ID or password.");
                }
                if (param.Method != LicenseActivationMethod.SoloOfflineCodes)
                {
                    throw new ArgumentException("This provider is unable to process online activation.");
                }

                license = GetLatestLicense();
                // Re-entering the ID that is already active returns its current status instead of
                // replacing the license.
                var validationStatus = ValidateLicense(true);
                if (validationStatus.IsActive() && license != null)
                {
                    if (license.LicenseID.ToString() == param.LicenseKey)
                    {
                        Log.Info("Solo license already activated: " + MaskLicenseKey(param.LicenseKey), LogAspect.Licensing);
                        return validationStatus;
                    }
                }

                // Clears stored licenses first, so a different ID does not remain alongside the
                // new one.
                Deactivate();

                license = GetLatestLicense();
                if (license == null)
                {
                    // With no stored license left, a new one is created at the first configured
                    // path, the same path GetOfflineRequestCodes uses.
                    license = CreateLicense(LicenseFilePaths[0]);
                }
                var success = false;

                var requestCodes = param.OfflineRequestCodes ?? new string[0];
                var responseCodes = param.OfflineResponseCodes ?? new string[0];
                // Exactly two request codes and two response codes are needed; any other count
                // leaves success false and yields an error status.
                if (requestCodes.Count == 2 && responseCodes.Count == 2)
                {
                    var request1 = 0;
                    var request2 = 0;
                    var response1 = 0;
                    var response2 = 0;
                    // Each code must parse as an int; one bad code skips activation, so the
                    // attempt fails with the license's error state.
                    var requestsValid = int.TryParse(requestCodes[0], out request1) && int.TryParse(requestCodes[1], out request2);
                    var responseValid = int.TryParse(responseCodes[0], out response1) && int.TryParse(responseCodes[1], out response2);
                    if (requestsValid && responseValid)
                    {
                        success = license.Activate(licenseId, password, request1, request2, response1, response2);
                    }
                }

                var diagnosticCode = license.GetDiagnosticCode();
                if (!success)
                {
                    var state = license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Flag_IsNotFound;
                    return new LicenseStatus(this, state, diagnosticCode);
                }

                // Success is reported by validating again, so the returned status reflects the
                // newly written license.
                validationStatus = ValidateLicense(true);
                license = GetLatestLicense();
                diagnosticCode = license.GetDiagnosticCode();
                return validationStatus;
            }
            catch (Exception ex)
            {
                var diagnosticCode = license.GetDiagnosticCode();
                var diagnosticCodeDetailed = ex.ToString();
                var state = license != null && license.TryGetErrorState(out var errorState) ? errorState : LicenseState.Flag_IsNotFound;
                return new LicenseStatus(this, state, diagnosticCode, diagnosticCodeDetailed);
            }
        }

        /// <summary>
        /// Produces the two request codes the user exchanges for response codes. The second code
        /// depends on the license's CurrentIdentifiers, so it is tied to this license.
        /// </summary>
        public override IReadOnlyList<string> GetOfflineRequestCodes(out int responseCodeCount)
        {
            var license = GetLatestLicense();
            if (license == null)
            {
                license = CreateLicense(LicenseFilePaths[0]);
            }
            var code1 = PLUS4Methods.GenerateUserCode1Value();
            var code2 = PLUS4Methods.GenerateUserCode2Value(license.CurrentIdentifiers);
            // Two response codes are expected back, which matches the count Activate checks.
            responseCodeCount = 2;
            return new[] { code1.ToString(),  code2.ToString() };
        }



        /// <summary>
        /// Binds each license object to its file path and to this provider.
        /// </summary>
        protected override SoftwareKeyWriteableLicense CreateLicense(string path)
        {
            return new SoftwareKeyWriteableLicense(path, this);
        }

        /// <summary>
        /// Differs from the online provider's "License.lfx", so the two providers' license files
        /// have different names.
        /// </summary>
        protected override string LicenseFilename => "License.lfxt";
    }
}
