namespace OblaRo.Services;

/// <summary>
/// Pro Sync billing, in the relay's own units: one credit per machine-hour, rounded
/// down to the cent, with a one-cent floor for runs short enough to round to zero.
/// </summary>
public static class ProSyncPricing
{
    /// <summary>Smallest chargeable amount: one cent.</summary>
    public const decimal MinCredits = 0.01m;

    /// <summary>Credits for a run of the given individual duration.</summary>
    public static decimal CreditsForDuration(TimeSpan duration)
        => duration <= TimeSpan.Zero ? 0m : CreditsForHours((decimal)duration.TotalHours);

    /// <summary>
    /// Credits for a number of machine-hours, rounded down to the cent with the
    /// one-cent minimum: a 20-minute run is 0.33 credits.
    /// </summary>
    public static decimal CreditsForHours(decimal hours)
        => hours <= 0m ? 0m : Math.Max(Math.Floor(hours * 100) / 100, MinCredits);
}
