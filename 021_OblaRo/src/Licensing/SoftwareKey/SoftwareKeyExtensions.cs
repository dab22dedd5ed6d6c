/*
 * Extension methods over the licensing library's License and LicenseError that turn raw library
 * state into the decisions the rest of the licensing code acts on: a printable diagnostic code, a
 * license category taken from the trigger code, whether an online refresh is due, required or
 * worth warning about, and a mapping from error numbers to LicenseState flags. The three refresh
 * helpers share one rule. They use the license's own validation options when its option ID is
 * positive, otherwise SoloConfiguration.ApplicationLicenseValidationOptions, and they measure
 * elapsed days from SignatureDate to the current UTC time. Several methods read SoloConfiguration
 * statics, so their answers follow the current configuration.
 */
using com.softwarekey.Client.Licensing;

namespace OblaRo.Licensing.SoftwareKey
{
    internal static class SoftwareKeyExtensions
    {
        /// <summary>
        /// Builds "error-extended" from LastError and drops any part that is zero or negative.
        /// Example: 9102 with 5008 gives "9102-5008", 9102 with 0 gives "9102", and 0 with 5008
        /// gives "5008". A null license or a null LastError gives an empty string.
        /// </summary>
        public static string GetDiagnosticCode(this com.softwarekey.Client.Licensing.License license)
        {
            LicenseError lastError = license?.LastError;
            var errNum = 0;
            var extendedErrNum = 0;

            if(lastError != null)
			{
                errNum = lastError.ErrorNumber;
                extendedErrNum = lastError.ExtendedErrorNumber;
            }

            var diagnosticCode = "";
            if(errNum > 0)
			{
                diagnosticCode = errNum.ToString();
                // The hyphen is added only when both numbers will be present, so no output ever
                // starts or ends with a separator.
                if(extendedErrNum > 0)
				{
                    diagnosticCode += "-";
                }
            }
            if(extendedErrNum > 0)
			{
                diagnosticCode += extendedErrNum.ToString();
            }

            return diagnosticCode;
        }

        /// <summary>
        /// Trigger codes 1, 6, 18 and 28 are FullNonExpiring, and 10, 11 and 29 are TimeLimited.
        /// Every other value, including 0 as set for evaluations, is Unlicensed. The license is
        /// dereferenced without a null check.
        /// </summary>
        public static LicenseTypes GetLicenseType(this com.softwarekey.Client.Licensing.License license)
        {
            LicenseTypes licenseType;

            switch (license.TriggerCode)
            {
                case 1:
                case 6:
                case 18:
                case 28:
                    {
                        licenseType = LicenseTypes.FullNonExpiring;
                        break;
                    }
                case 10:
                case 11:
                case 29:
                    {
                        licenseType = LicenseTypes.TimeLimited;
                        break;
                    }
                default:
                    {
                        licenseType = LicenseTypes.Unlicensed;
                        break;
                    }
            }

            return licenseType;
        }

        public static bool IsOfflineActivation(this com.softwarekey.Client.Licensing.License license)
        {
            // Only trigger code 10 counts here, even though 11 and 29 are also TimeLimited in
            // GetLicenseType.
            return license.TriggerCode == 10;
        }


        /// <summary>
        /// Validates each authorized identifier type against the current machine identifiers,
        /// taking the required match count per type from SoloConfiguration.ValidationSettings. The
        /// -1 given to the constructor is overwritten before every Validate call. It stops at the
        /// first failing type and copies that error onto license.LastError for callers to inspect.
        /// It returns true when all types pass, including when there are no authorized identifiers.
        /// </summary>
        public static bool ValidateSystemIdentifiers(this com.softwarekey.Client.Licensing.License license)
        {
            var validation = new SystemIdentifierValidation(license.AuthorizedIdentifiers, license.CurrentIdentifiers, -1);

            foreach (SystemIdentifier identifier in license.AuthorizedIdentifiers)
            {
                validation.RequiredMatches = SoloConfiguration.ValidationSettings[identifier.Type];
                if (validation.Validate(identifier.Type) == false)
                {
                    license.LastError = validation.LastError;
                    return false;
                }
            }

            return true;
        }

        public static bool IsVolumeLicense(this com.softwarekey.Client.Licensing.License license)
        {
            return license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.VolumeLicense;
        }

        /// <summary>
        /// Unlicensed licenses also pass the first check. Example: with TimeLimitedWarningDays 14,
        /// an end date 10 days away gives true, while an end date already past gives a negative
        /// difference and therefore false.
        /// </summary>
        public static bool IsTimeLimitedWarningRequired(this com.softwarekey.Client.Licensing.License license)
        {
            if (SoloConfiguration.TimeLimitedWarningDays <= 0 || license.GetLicenseType() == LicenseTypes.FullNonExpiring)
                return false;

            var daysDiff = license.EffectiveEndDate.Subtract(DateTime.UtcNow).TotalDays;

            if (daysDiff >= 0 && daysDiff <= SoloConfiguration.TimeLimitedWarningDays)
                return true;

            return false;
        }

        /// <summary>
        /// Example: attempt frequency 7, require frequency 30, signed 8 days ago gives true because
        /// 8 &gt; 7. An attempt frequency of 0 turns off both elapsed-day checks here, even when a
        /// require frequency is set; only RefreshLicenseAlwaysRequired can then make this true.
        /// </summary>
        public static bool IsRefreshLicenseAttemptDue(this com.softwarekey.Client.Licensing.License license)
        {
            var licenseValidation = license.LicenseValidationOptions.LicenseValidationOptionID > 0
                                        ? license.LicenseValidationOptions
                                        : SoloConfiguration.ApplicationLicenseValidationOptions;

            var timeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);
            if (licenseValidation.RefreshLicenseAlwaysRequired == true
                || (licenseValidation.RefreshLicenseAttemptFrequency > 0
                   && (timeSpan.TotalDays > licenseValidation.RefreshLicenseAttemptFrequency
                      || (licenseValidation.RefreshLicenseRequireFrequency > 0 && timeSpan.TotalDays > licenseValidation.RefreshLicenseRequireFrequency))))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same option selection as IsRefreshLicenseAttemptDue, but the attempt frequency is
        /// ignored. Example: require frequency 30 gives true for a signature 31 days old and false
        /// for one 29 days old.
        /// </summary>
        public static bool IsRefreshLicenseRequired(this com.softwarekey.Client.Licensing.License license)
        {
            var licenseValidation = license.LicenseValidationOptions.LicenseValidationOptionID > 0
                                        ? license.LicenseValidationOptions
                                        : SoloConfiguration.ApplicationLicenseValidationOptions;

            var timeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);

            if (licenseValidation.RefreshLicenseAlwaysRequired == true
                || (licenseValidation.RefreshLicenseRequireFrequency > 0
                      && timeSpan.TotalDays > licenseValidation.RefreshLicenseRequireFrequency))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The warning window is the last RefreshLicenseRequireWarningPeriod days before the
        /// require deadline. Example: frequency 30 and period 5 with a signature 27 days old lies
        /// inside 25..30, so it returns true with the out date set to SignatureDate plus 30 days.
        /// At 31 days it returns false, because IsRefreshLicenseRequired then applies. The out
        /// value is null whenever false is returned.
        /// </summary>
        public static bool IsRefreshLicenseRequireWarningDue(this com.softwarekey.Client.Licensing.License license,
                                                              out DateTime? onlineRefreshRequiredBefore)
        {
            var licenseValidation = license.LicenseValidationOptions.LicenseValidationOptionID > 0
                                        ? license.LicenseValidationOptions
                                        : SoloConfiguration.ApplicationLicenseValidationOptions;

            onlineRefreshRequiredBefore = null;

            var timeSpan = DateTime.UtcNow.Subtract(license.SignatureDate);

            //never for volume, download, or no license required
            if (license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.VolumeLicense
                    || license.ProductOption.OptionType == LicenseProductOption.ProductOptionType.DownloadableLicenseWithTriggerCodeValidation
                    || licenseValidation.RefreshLicenseRequireWarningPeriod == 0
                    || licenseValidation.RefreshLicenseAlwaysRequired == true
                    || licenseValidation.RefreshLicenseRequireFrequency == 0
                    || timeSpan.TotalDays > licenseValidation.RefreshLicenseRequireFrequency
                    || timeSpan.TotalDays < (licenseValidation.RefreshLicenseRequireFrequency - licenseValidation.RefreshLicenseRequireWarningPeriod))
            {
                return false;
            }

            onlineRefreshRequiredBefore = license.SignatureDate.AddDays(licenseValidation.RefreshLicenseRequireFrequency);

            return true;
        }

        /// <summary>
        /// Error numbers 9101 through 9107 inclusive count as network errors, and the extended
        /// number is not consulted. Validate uses this to let a failed refresh pass when the
        /// failure was a network error.
        /// </summary>
        public static bool IsNetworkError(this LicenseError licenseError)
        {
            switch (licenseError.ErrorNumber)
			{
                case 9101:
                case 9102:
                case 9103:
                case 9104:
                case 9105:
                case 9106:
                case 9107:
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only ExtendedErrorNumber decides: 5010, 5015, 5016 and 5017 are revocable and
        /// ErrorNumber is ignored. Callers delete or reset the local license file when this is
        /// true.
        /// </summary>
        public static bool ShouldLicenseBeRevoked(this LicenseError licenseError)
        {
            var revokeLicense = licenseError.ExtendedErrorNumber switch
            {
                5010 => true,
                5015 => true,
                5016 => true,
                5017 => true,
                _ => false,
            };
            return revokeLicense;
        }

        public static bool TryGetErrorState(this com.softwarekey.Client.Licensing.License license, out LicenseState state)
        {
            // LastError is dereferenced without a null check.
            return license.LastError.TryGetErrorState(out state);
        }

        /// <summary>
        /// Returns true with a flag for the listed error numbers, and false with Unknown for all
        /// others. 9102 always returns true because the extended lookup falls back to
        /// Flag_IsOtherReason. 9101 is both a network error and Flag_IsServerInaccessible.
        /// </summary>
        public static bool TryGetErrorState(this LicenseError error, out LicenseState state)
        {
            switch(error.ErrorNumber)
            {
                case 9010:
                case 9011:
                    {
                        state = LicenseState.Flag_IsOfflineCodeInvalid;
                        return true;
                    }
                case 9101:
                    {
                        state = LicenseState.Flag_IsServerInaccessible;
                        return true;
                    }
                case 9102:
                    {
                        state = GetErrorStateFromExtendedErrorNumber(error);
                        return true;
                    }
                case 9202:
                    {
                        state = LicenseState.Flag_IsPremature;
                        return true;
                    }
                case 9203:
                    {
                        state = LicenseState.Flag_IsExpired;
                        return true;
                    }
                case 9205:
                case 9300:
                case 9301:
                    {
                        state = LicenseState.Flag_IsSystemTimeInvalid;
                        return true;
                    }
                case 9400:
                    {
                        state = LicenseState.Flag_IsHardwareMismatch;
                        return true;
                    }
                default:
                    {
                        state = LicenseState.Unknown;
                        return false;
                    }
            }
        }

        /// <summary>
        /// Used only for error 9102. Example: extended 5013 gives Flag_IsNoSeatsRemaining, while
        /// 5010, although revocable in ShouldLicenseBeRevoked, falls through to Flag_IsOtherReason.
        /// </summary>
        private static LicenseState GetErrorStateFromExtendedErrorNumber(LicenseError error)
        {
            switch(error.ExtendedErrorNumber)
            {
                case 5006:
                    return LicenseState.Flag_IsTooManyFailedAttempts;
                case 5007:
                    return LicenseState.Flag_IsOfflineCodeInvalid;
                case 5008:
                    return LicenseState.Flag_IsKeyOrPasswordInvalid;
                case 5013:
                    return LicenseState.Flag_IsNoSeatsRemaining;
                case 5015:
                    return LicenseState.Flag_IsDeactivatedRemotely;
                case 5016:
                    return LicenseState.Flag_IsNotFound;
                case 5017:
                    return LicenseState.Flag_IsRevoked;
                case 5018:
                    return LicenseState.Flag_IsOtherReason;
                case 5019:
                    return LicenseState.Flag_IsExpired;
                case 5021:
                    return LicenseState.Flag_IsNotPermittedIpAddress;
                case 5022:
                    return LicenseState.Flag_IsSystemTimeInvalid;
                default:
                    return LicenseState.Flag_IsOtherReason;
            }
        }

    }
}
