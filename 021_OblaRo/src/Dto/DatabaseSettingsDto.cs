/*
 * Carries database settings to and from XML: timeout, journal mode, change polling interval and
 * the auto-optimize flag. The constructor snapshots all four. CopyTo applies only those that yield
 * a value, and maps the polling interval between a TimeSpan and seconds.
 */
using OblaRo.IO;
using OblaRo.Settings;
using System;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Dto
{
    /// <summary>
    /// XmlType makes the element type name DatabaseSettings rather than the class name.
    /// </summary>
    [XmlType("DatabaseSettings")]
    public class DatabaseSettingsDto : DataTransferObject<DatabaseSettings>
    {
        #region Constructors

        public DatabaseSettingsDto()
        {
        }
        
        public DatabaseSettingsDto(DatabaseSettings s)
        {
            // Timeout is kept as a TimeSpan, while the polling interval is converted to seconds.
            Timeout = s.Timeout.ToDto();
            JournalMode = s.JournalMode.ToDto();
            // TimeSpan.MaxValue is stored as the value -1 instead of its very large seconds count.
            // Any other interval becomes seconds, so 2.5 seconds is stored as 2.5.
            ChangePollingInterval = s.ChangePollingInterval == TimeSpan.MaxValue ? (-1d).ToDto() : s.ChangePollingInterval.TotalSeconds.ToDto();
            AutoOptimizeOnOpen = s.AutoOptimizeOnOpen.ToDto();
        }

        #endregion
        #region Methods

        public override void CopyTo(DatabaseSettings destination, bool deepCopy = false)
        {
            if (Timeout.TryGetValue(out var timeout))
                destination.Timeout = timeout;

            // An exact comparison with -1d is reliable because -1 is represented exactly as a
            // double. -1 maps back to TimeSpan.MaxValue, and 2.5 becomes
            // TimeSpan.FromSeconds(2.5).
            if (ChangePollingInterval.TryGetValue(out var changePolingInterval))
                destination.ChangePollingInterval = changePolingInterval == -1d ? TimeSpan.MaxValue : TimeSpan.FromSeconds(changePolingInterval);

            if (AutoOptimizeOnOpen.TryGetValue(out var autoOptimizeOnOpen))
                destination.AutoOptimizeOnOpen = autoOptimizeOnOpen;

            if (JournalMode.TryGetValue(out var journalMode))
                destination.JournalMode = journalMode;
        }

        #endregion
        #region Properties

        public ValueDto<TimeSpan>? Timeout { get; set; }
        public ValueDto<DatabaseJournalMode>? JournalMode { get; set; }
        public ValueDto<bool>? AutoOptimizeOnOpen { get; set; }
        public ValueDto<double>? ChangePollingInterval { get; set; }

        #endregion
    }
}
