/*
 * Bit flags for license state. Bits 0 to 24 each name one reason a license is not usable, and bits
 * 25 to 30 mark a pending EULA, the offline and expiry grace and warning windows, and activation.
 * The named combinations below fold these bits into the states callers compare against. Because
 * values can carry several bits, test single flags with HasFlag or a mask, not equality, when
 * extra bits may be set.
 */
namespace OblaRo.Licensing;

[Flags]
public enum LicenseState
{
    Unknown = 0,

    #region Primary Reason

    Flag_IsNotFound = 1 << 0,
    Flag_IsOtherReason = 1 << 1,
    Flag_IsNoSeatsRemaining = 1 << 2,
    Flag_IsPremature = 1 << 3,
    Flag_IsEulaDeclined = 1 << 4,
    Flag_IsSubscriptionSuspended = 1 << 5,
    Flag_IsKeyOrPasswordInvalid = 1 << 6,
    Flag_IsOfflineCodeInvalid = 1 << 7,
    Flag_IsSystemTimeInvalid = 1 << 8,
    Flag_IsOfflineTooLong = 1 << 9,
    Flag_IsExpired = 1 << 10,
    Flag_IsTooManyFailedAttempts = 1 << 11,
    Flag_IsNotPermittedIpAddress = 1 << 12,
    Flag_IsServerInaccessible = 1 << 13,
    Flag_IsHardwareMismatch = 1 << 14,
    Flag_IsDeactivatedRemotely = 1 << 15,
    Flag_IsLicenseFileInvalid = 1 << 16,
    Flag_IsRevoked = 1 << 17,
    Flag_IsCustomerInfoInvalid = 1 << 18,
    Flag_IsSkuMismatch = 1 << 19,
    Flag_IsLicenseFileVersionUnsupported = 1 << 20,
    Flag_Unused4 = 1 << 21,
    Flag_Unused5 = 1 << 22,
    Flag_Unused6 = 1 << 23,
    Flag_Unused7 = 1 << 24,

    Flag_IsEulaPending = 1 << 25,
    Flag_IsWithinOfflineGracePeriod = 1 << 26,
    Flag_IsWithinOfflineWarningPeriod = 1 << 27,
    Flag_IsWithinExpiredGracePeriod = 1 << 28,
    Flag_IsWithinExpiredWarningPeriod = 1 << 29,
    /// <summary>
    /// Bit 30 is the highest bit used, so every value stays positive in the int backing; 1 &lt;&lt;
    /// 30 is 1073741824.
    /// </summary>
    Flag_IsActivated = 1 << 30,

    #endregion Primary Reason

    #region Combinations
    
    /// <summary>
    /// Each Inactive_ value is exactly one reason flag with no other bit set.
    /// </summary>
    Inactive_Other = Flag_IsOtherReason,
    Inactive_SystemTimeInvalid = Flag_IsSystemTimeInvalid,
    Inactive_NoLicense = Flag_IsNotFound,
    Inactive_EulaDeclined = Flag_IsEulaDeclined,
    Inactive_DeactivatedRemotely = Flag_IsDeactivatedRemotely,
    Inactive_OfflineTooLong = Flag_IsOfflineTooLong,
    Inactive_IpAddressNotPermitted = Flag_IsNotPermittedIpAddress,
    Inactive_TooManyFailedAttempts = Flag_IsTooManyFailedAttempts,
    Inactive_ServerInaccessible = Flag_IsServerInaccessible,
    Inactive_LicenseFileInvalid = Flag_IsLicenseFileInvalid,
    Inactive_OfflineCodeInvalid = Flag_IsOfflineCodeInvalid,
    Inactive_KeyOrPasswordInvalid = Flag_IsKeyOrPasswordInvalid,
    Inactive_Expired = Flag_IsExpired,
    Inactive_SubscriptionHasNotYetBegun = Flag_IsPremature,
    Inactive_Revoked = Flag_IsRevoked,
    Inactive_NoSeatsRemaining = Flag_IsNoSeatsRemaining,
    /// <summary>
    /// Same value as Inactive_SubscriptionHasNotYetBegun, so the two compare equal and ToString may
    /// print either name.
    /// </summary>
    Inactive_Premature = Flag_IsPremature,
    Inactive_SubscriptionSuspended = Flag_IsSubscriptionSuspended,
    Inactive_HardwareMismatch = Flag_IsHardwareMismatch,
    Inactive_CustomerInfoInvalid = Flag_IsCustomerInfoInvalid,
    Inactive_SkuMismatch = Flag_IsSkuMismatch,
    Inactive_LicenseFileVersionUnsupported = Flag_IsLicenseFileVersionUnsupported,

    /// <summary>
    /// Every Activated_ value includes this bit and no Inactive_ value does, so (state &amp;
    /// Flag_IsActivated) != 0 splits the two groups; for example Activated_PendingEula is (1
    /// &lt;&lt; 25) | (1 &lt;&lt; 30) = 1107296256.
    /// </summary>
    Activated = Flag_IsActivated,
    Activated_PendingEula = Flag_IsEulaPending | Activated,
    /// <summary>
    /// Also carries Flag_IsOfflineTooLong, so a test for that bit alone matches this grace state
    /// and the offline warning state too.
    /// </summary>
    Activated_OfflineButWithinGracePeriod = Flag_IsWithinOfflineGracePeriod | Flag_IsOfflineTooLong | Activated,
    /// <summary>
    /// Carries Flag_IsExpired, whereas Activated_WithinExpiredWarningPeriod does not, so a test for
    /// Flag_IsExpired matches this state but not that one.
    /// </summary>
    Activated_ExpiredButWithinGracePeriod = Flag_IsWithinExpiredGracePeriod | Flag_IsExpired | Activated,
    Activated_WithinOfflineWarningPeriod = Flag_IsWithinOfflineWarningPeriod | Flag_IsOfflineTooLong | Activated,
    Activated_WithinExpiredWarningPeriod = Flag_IsWithinExpiredWarningPeriod | Activated,

    #endregion Combinations
}
