using OblaRo.Data;

namespace OblaRo.Settings;

/// <summary>
/// Tuning for the shared case database: lock wait, change polling, journal mode, optimization on
/// open and one-user-at-a-time access.
/// </summary>
public class DatabaseSettings
    : Settings<DatabaseSettings>
{
    /// <summary>
    /// Defaults are applied on construction, so a new instance never starts with a zero Timeout or
    /// polling interval.
    /// </summary>
    public DatabaseSettings()
    {
        SetDefaults();
    }

    /// <summary>
    /// Sealed because the constructor calls it. A subclass override would otherwise run before that
    /// subclass's own initialization.
    /// </summary>
    public sealed override void SetDefaults()
    {
        ChangePollingInterval = Constants.CaseDatabasePollingIntervalDefault;
        Timeout = TimeSpan.FromSeconds(30);
        JournalMode = DatabaseJournalMode.Delete;
        AutoOptimizeOnOpen = false;
        // Paired with the Delete journal mode above. Changing either default means revisiting the
        // other.
        SerializeNetworkAccess = true;
    }

    /// <summary>
    /// The time spans go through IsEquivalent rather than ==. The tolerance argument is not passed
    /// to them.
    /// </summary>
    public override bool IsEquivalent(
        object other,
        Tolerance tolerance)
    {
        if (other is not DatabaseSettings that)
            return false;

        if (!ChangePollingInterval.IsEquivalent(that.ChangePollingInterval))
            return false;

        if (!Timeout.IsEquivalent(that.Timeout))
            return false;

        if (JournalMode != that.JournalMode)
            return false;

        if (AutoOptimizeOnOpen != that.AutoOptimizeOnOpen)
            return false;

        if (SerializeNetworkAccess != that.SerializeNetworkAccess)
            return false;

        return true;
    }

    /// <summary>
    /// Every setting is a value type or enum, so shallow and deep copies are identical.
    /// </summary>
    public override void CopyTo(
        DatabaseSettings destination,
        bool deepCopy = false)
    {
        destination.Timeout = Timeout;
        destination.JournalMode = JournalMode;
        destination.ChangePollingInterval = ChangePollingInterval;
        destination.AutoOptimizeOnOpen = AutoOptimizeOnOpen;
        destination.SerializeNetworkAccess = SerializeNetworkAccess;
    }

    /// <summary>
    /// How long a method will wait to acquire a lock on a database
    /// before timing out. Default is 30 seconds.
    /// </summary>
    public TimeSpan Timeout
    {
        get => _timeout;
        set => Notifier.SetProperty(ref _timeout, value);
    }
    private TimeSpan _timeout;

    public DatabaseJournalMode JournalMode
    {
        get => _journalMode;
        set => Notifier.SetProperty(ref _journalMode, value);
    }
    private DatabaseJournalMode _journalMode;

    /// <summary>
    /// How long methods should wait between checks for database
    /// file changes. The shorter the value, the more responsive
    /// methods will appear to be to changes, but the more often
    /// the database will be accessed, which can cause performance
    /// problems for other users.
    /// </summary>
    public TimeSpan ChangePollingInterval
    {
        get => _changePollingInterval;
        set => Notifier.SetProperty(ref _changePollingInterval, value);
    }
    private TimeSpan _changePollingInterval;

    public bool AutoOptimizeOnOpen
    {
        get => _autoOptimizeOnOpen;
        set => Notifier.SetProperty(ref _autoOptimizeOnOpen, value);
    }
    private bool _autoOptimizeOnOpen;

    /// <summary>
    /// This is <see langword="true" /> if the application should include
    /// sync management code in conjunction with the database to allow
    /// one and only one user to access the database at a time. This
    /// ensures the best possible performance for all users. Since the
    /// default <see cref="JournalMode" /> is
    /// <see cref="DatabaseJournalMode.Delete"/>, this should be
    /// <see langword="true" /> to avoid multiple clients editing the
    /// same database at the same time and causing database
    /// corruption.
    /// </summary>
    public bool SerializeNetworkAccess
    {
        get => _serializeNetworkAccess;
        set => Notifier.SetProperty(ref _serializeNetworkAccess, value);
    }
    private bool _serializeNetworkAccess;
}
