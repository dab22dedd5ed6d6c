/*
 * Adds the behaviour around a LicenseStatus: reading its expiry, building the text shown to the
 * user, and producing altered copies. Because LicenseStatus is immutable, SetEulaAccepted and
 * AddStateFlag both go through SetState. SetState builds a new instance with the full constructor
 * and returns it instead of changing the original. GetMessage and TryGetExpirationDateFriendly
 * both read the expiry through TryGetExpirationDate, so a date equal to DateTime.MinValue or
 * DateTime.MaxValue is treated as no date. Humanizer's ToQuantity supplies the singular or plural
 * day counts.
 */
using Humanizer;

namespace OblaRo.Licensing
{
    public static class LicenseStatusExtensions
    {
        /// <summary>
        /// The provider decides what the dictionary holds and whether the license counts as
        /// expired; this method only forwards the status to it.
        /// </summary>
        public static Dictionary<string, string> GetInfo(this LicenseStatus status, out bool isExpired)
        {
            return status.Provider.GetLicenseInfo(status, out isExpired);
        }
        public static bool TryGetExpirationDateFriendly(this LicenseStatus status, out string expirationDateFriendly, out DateTime expirationDate, out bool isExpired)
        {
            if (TryGetExpirationDate(status, out expirationDate))
            {
                // Days are counted in local time and rounded to the nearest whole day. For
                // example, an expiry 3.6 days ahead gives 4, and one 2.6 days past gives -3.
                double daysRemaining = Math.Round(expirationDate.Subtract(DateTime.Now).TotalDays);
                string expirationDateString = expirationDate.ToShortDateString();
                // Comparing short-date strings catches an expiry on today's calendar date even
                // when it is hours away or hours past. The rounded day count alone would show that
                // case as 0 or 1.
                if (expirationDateString == DateTime.Now.ToShortDateString())
                {
                    expirationDateFriendly = $"{expirationDateString} (Today)";
                    isExpired = false;
                }
                else if (daysRemaining >= 0)
                {
                    expirationDateFriendly = $"{expirationDateString} ({"day".ToQuantity(daysRemaining, "N0")})";
                    isExpired = false;
                }
                else
                {
                    // Negating the count keeps the text positive, so -3 becomes "3 days ago".
                    // isExpired here comes from the date alone, not from the state flags.
                    expirationDateFriendly = $"{expirationDateString} ({"day".ToQuantity(-daysRemaining, "N0")} ago)";
                    isExpired = true;
                }
                return true;
            }
            // Without a usable expiry, the outputs get empty or default values and isExpired is
            // false.
            expirationDateFriendly = string.Empty;
            expirationDate = default(DateTime);
            isExpired = false;
            return false;
        }
        public static LicenseStatus SetEulaAccepted(this LicenseStatus s, bool accepted)
        {
            // Accepting clears the pending and declined flags and leaves Flag_IsActivated as it
            // was. Declining clears pending and activated and sets declined, so a declined status
            // is not left marked as activated by this call.
            var newState =
                accepted
                ?
                ((s.State & ~LicenseState.Flag_IsEulaPending) & ~LicenseState.Flag_IsEulaDeclined) // remove negative bits
                :
                ((s.State & ~LicenseState.Flag_IsEulaPending) & ~LicenseState.Flag_IsActivated)
                | LicenseState.Flag_IsEulaDeclined; // set as negative if rejected
            return s.SetState(newState);
        }
        public static LicenseStatus SetState(this LicenseStatus s, LicenseState newState)
        {
            // Every value is copied except OnlineValidationRequiredBefore, which the new status
            // gets as null.
            return new LicenseStatus(s.Provider, newState, s.LicenseKeyMasked, s.LicenseType, s.ExpirationDate, s.InstallationId, s.HardwareId, null, s.Customer, s.Sku, s.DiagnosticCode, s.DiagnosticMessage);
        }
        public static LicenseStatus AddStateFlag(this LicenseStatus s, LicenseState stateFlag)
        {
            // Existing flags are kept; the new flag is only ORed in.
            return s.SetState(s.State | stateFlag);
        }
        public static bool TryGetExpirationDate(this LicenseStatus status, out DateTime expirationDate)
        {
            // HasExpiration already rules out null, so the second test serves only as a null check
            // the compiler can follow before Value is read.
            if (status.HasExpiration && status.ExpirationDate is not null)
            {
                expirationDate = status.ExpirationDate.Value!;
                return true;
            }
            expirationDate = default(DateTime);
            return false;
        }
        public static string GetMessage(this LicenseStatus status)
        {
            var state = status.State;
            // The inactive branch turns the state into one failure message. The checks below run
            // in priority order and the first matching flag wins, so a status with both
            // Flag_IsServerInaccessible and Flag_IsExpired reports the server message.
            if (!status.IsActive())
            {
                // A code that is not blank is appended to each failure message as " (code)"; a
                // blank or null code adds nothing.
                string diagnosticCodeSuffix = status.DiagnosticCode;
                if (!string.IsNullOrWhiteSpace(diagnosticCodeSuffix))
                {
                    diagnosticCodeSuffix = " (" + diagnosticCodeSuffix + ")";
                }
                else
                {
                    diagnosticCodeSuffix = "";
                }
                // If no state flag is set, then just return empty string
                if (state == 0) return string.Empty;
                if (state.HasFlag(LicenseState.Flag_IsServerInaccessible))
                {
                    return "Unable to reach the licensing server. Please check your internet connection and try again." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsEulaDeclined))
                {
                    return "The End-User License Agreement was declined." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsExpired))
                {
                    // With an expiry date the message names it; without one it falls back to the
                    // generic expired text.
                    var expirationDate = status.ExpirationDate;
                    if (expirationDate is not null)
                    {
                        return "The subscription for this license expired on " + expirationDate.Value.ToShortDateString() + "." + diagnosticCodeSuffix;
                    }
                    return "The subscription for this license has expired." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsSubscriptionSuspended))
                {
                    return "The subscription for this license is not active." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsOfflineTooLong))
                {
                    return "Unable to validate with license server." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsRevoked))
                {
                    return "This license is no longer active. It may have been revoked or the subscription may have expired." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsNoSeatsRemaining))
                {
                    return "This license has no activations remaining." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsPremature))
                {
                    return $"This license period has not yet begun." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsKeyOrPasswordInvalid))
                {
                    // The wording follows the provider: its captions name the key, password,
                    // offline code and customer fields, and the password is mentioned only when
                    // the provider requires one.
                    if (status.Provider.IsPasswordRequired)
                    {
                        return $"The {status.Provider.KeyCaption} or {status.Provider.PasswordCaption} is invalid." + diagnosticCodeSuffix;
                    }
                    return "The " + status.Provider.KeyCaption + " is invalid." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsOfflineCodeInvalid))
                {
                    return "Invalid " + status.Provider.OfflineCodesCaption.ToLower() + "." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsNotPermittedIpAddress))
                {
                    return "License activation is not permitted from the IP Address of this device." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsSystemTimeInvalid))
                {
                    return "The system time could not be verified. Check that your timezone is set correctly." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsTooManyFailedAttempts))
                {
                    return "Too many failed license activation attempts have been made." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsHardwareMismatch))
                {
                    return "This license was deactivated due a change on this machine. Enter your license credentials to reactivate." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsCustomerInfoInvalid))
                {
                    return status.Provider.NameCaption + " is invalid." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsSkuMismatch))
                {
                    return status.Provider.KeyCaption + " is not valid for this version." + diagnosticCodeSuffix;
                }
                if (state.HasFlag(LicenseState.Flag_IsLicenseFileInvalid))
                {
                    return "The license file couldn't be validated. It may have been modified or corrupted." + diagnosticCodeSuffix;
                }
                // When no flag above matched, a masked key means a key exists but is not
                // activated; without one the license is reported as missing.
                if (!string.IsNullOrWhiteSpace(status.LicenseKeyMasked))
                {
                    return "The license is not activated." + diagnosticCodeSuffix;
                }
                return "No license was found." + diagnosticCodeSuffix;
            }
            // Active statuses get no diagnostic suffix, and a pending EULA takes priority over the
            // activation message.
            if (state.IsEulaPending()) return "Waiting for license agreement.";
            string licenseTypeCaption = status.LicenseType!;
            string message = "Your license has been activated. Thank you for using OblaRo!";
            // The caption gains an expiry note only when TryGetExpirationDate finds a real date.
            // The note says "expired on" only when both the expired flag and the grace-period flag
            // are set, and "valid until" otherwise.
            if (TryGetExpirationDate(status, out var expDate))
            {
                if (state.HasFlag(LicenseState.Flag_IsExpired) && state.HasFlag(LicenseState.Flag_IsWithinExpiredGracePeriod))
                {
                    licenseTypeCaption += $" (expired on {expDate.ToShortDateString()})";
                }
                else
                {
                    licenseTypeCaption += $" (valid until {expDate.ToShortDateString()})";
                }
            }
            // The caption and the thank-you line are joined with Str.Nl.
            return licenseTypeCaption + Str.Nl + message;
        }
    }
}
