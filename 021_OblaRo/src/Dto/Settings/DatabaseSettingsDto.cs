namespace OblaRo.Dto.Settings
{
    using System;
    using OblaRo.Settings;

    /// <summary>
    /// DTO for DatabaseSettings
    /// </summary>
    [System.Xml.Serialization.XmlType("DatabaseSettings")]
    public class DatabaseSettingsDto : DataTransferObject<DatabaseSettings>
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseSettingsDto() : base() {}

        /// <summary>
        /// Constructor
        /// </summary>
        public DatabaseSettingsDto(DatabaseSettings s)
        {
            // The timeout is stored as a TimeSpan directly, while the polling interval below is
            // stored in seconds.
            Timeout = Dto.Create(s.Timeout);
            JournalMode = Dto.Create(s.JournalMode);
            // TimeSpan.MaxValue cannot be written as a finite number of seconds, so it is saved as
            // -1. For example, MaxValue is written as -1, and a 2-second interval is written as 2.
            ChangePollingInterval = s.ChangePollingInterval == TimeSpan.MaxValue ?
                Dto.Create(-1d) :
                Dto.Create(s.ChangePollingInterval.TotalSeconds);
            AutoOptimizeOnOpen = Dto.Create(s.AutoOptimizeOnOpen);
            SerializeNetworkAccess = Dto.Create(s.SerializeNetworkAccess);
        }

        /// <inheritdoc/>
        public override void CopyTo(DatabaseSettings destination, bool deepCopy = false)
        {
            if (Timeout.TryGetValue(out var timeout))
                destination.Timeout = timeout;

            // A saved -1 is read back as TimeSpan.MaxValue; any other value is taken as seconds.
            // This reverses the mapping used in the constructor, so the two must stay in step.
            if (ChangePollingInterval.TryGetValue(out var interval))
                destination.ChangePollingInterval = interval == -1d ? TimeSpan.MaxValue :
                    TimeSpan.FromSeconds(interval);

            if (AutoOptimizeOnOpen.TryGetValue(out bool value))
                destination.AutoOptimizeOnOpen = value;

            if (SerializeNetworkAccess.TryGetValue(out value))
                destination.SerializeNetworkAccess = value;

            if (JournalMode.TryGetValue(out DatabaseJournalMode mode))
                destination.JournalMode = mode;
        }

        /// <summary>
        /// How long to wait before an operation times out.
        /// </summary>
        public ValueDto<TimeSpan> Timeout { get; set; }

        /// <summary>
        /// How the database journalling behaves during write operations.
        /// </summary>
        public ValueDto<DatabaseJournalMode> JournalMode { get; set; }

        /// <summary>
        /// Determines if the database tables will be optimized when first opened.
        /// </summary>
        public ValueDto<bool> AutoOptimizeOnOpen { get; set; }

        /// <summary>
        /// Determines if the database operations should happen in sequence with other app operations (or not).
        /// </summary>
        public ValueDto<bool> SerializeNetworkAccess { get; set; }

        /// <summary>
        /// How often to check for database changes by other DB connections.
        /// </summary>
        public ValueDto<double> ChangePollingInterval { get; set; }
    }
}
