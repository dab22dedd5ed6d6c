namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
///     Describes the level of OblaRo license being used.
/// </summary>
internal enum LicenseTypes
{
    /// <summary>
    /// Unlicensed.
    /// </summary>
    Unlicensed = 0,

    /// <summary>
    /// Non-expiring full license.
    /// </summary>
    FullNonExpiring = 1,

    /// <summary>
    /// Time limited demo license.
    /// </summary>
    TimeLimited = 10,

    /// <summary>
    /// Subscription license mode
    /// </summary>
    Subscription = 11
}
