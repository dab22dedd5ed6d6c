/*
 * Enumerations for database synchronization and journal modes, designation report types, and
 * highlight snapping mode and source.
 */
namespace OblaRo.Settings;

public enum DatabaseSynchronizationMode
{
    Normal,
    Full,
    Off,
}

public enum DatabaseJournalMode
{
    /// <summary>
    /// Default is -1, apart from the explicit modes numbered 0 through 5.
    /// </summary>
    Default = -1,
    Delete = 0,
    Persist = 1,
    Off = 2,
    Truncate = 3,
    Memory = 4,
    WriteAheadLog = 5,
}

public enum DesignationReportType
{
    Standard,
    Summary,
}

public enum HighlightSnapMode
{
    None,
    Word,
    Sentence,
    Paragraph,
}

public enum HighlightSnapSource
{
    PreferOcr,
    PreferTextLayer,
}
