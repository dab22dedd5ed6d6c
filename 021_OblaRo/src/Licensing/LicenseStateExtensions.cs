/*
 * Provides null-tolerant checks for the activated and EULA-pending flags on a license state or
 * status, plus a short message for a few single failure flags.
 */
namespace OblaRo.Licensing;

public static class LicenseStateExtensions
{
    public static bool IsActive(this LicenseStatus? s)
    {
        return s is not null && s.State.IsActive();
    }

    public static bool IsActive(this LicenseState? s)
    {
        return s.HasValue && s.Value.IsActive();
    }

    public static bool IsActive(this LicenseState s)
    {
        // HasFlag checks only the activated bit, so a state that also carries expiry or
        // EULA-pending flags still counts as active.
        return s.HasFlag(LicenseState.Flag_IsActivated);
    }

    public static bool IsEulaPending(this LicenseStatus? s)
    {
        return s is not null && s.State.IsEulaPending();
    }

    public static bool IsEulaPending(this LicenseState? s)
    {
        return s.HasValue && s.Value.IsEulaPending();
    }

    public static bool IsEulaPending(this LicenseState s)
    {
        return s.HasFlag(LicenseState.Flag_IsEulaPending);
    }

    public static string GetCaption(this LicenseState s)
    {
        // Matches exact values only. A combined state such as Flag_IsExpired with
        // Flag_IsWithinExpiredGracePeriod falls through to "Unknown error".
        var message = s switch
        {
            LicenseState.Flag_IsCustomerInfoInvalid => "Invalid customer information",
            LicenseState.Flag_IsExpired => "License is expired",
            LicenseState.Flag_IsLicenseFileInvalid => "Incompatible license version",
            LicenseState.Flag_IsPremature => "Issue date must not be in the future",
            LicenseState.Flag_IsSkuMismatch => "License is not valid for this version",
            _ => "Unknown error",
        };

        return message;
    }
}
