namespace OblaRo.Data;

/// <summary>
/// Identifies the reason that a database is unavailable.
/// </summary>
public enum DatabaseUnavailableReason
{
    /// <summary>
    /// The folder containing the database was not found.
    /// </summary>
    FolderNotFound,
    
    /// <summary>
    /// The database file was not found.
    /// </summary>
    FileNotFound,

    /// <summary>
    /// Writing to the database keeps conflicting with another process.
    /// </summary>
    WriteConflict,
}
