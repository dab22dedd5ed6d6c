namespace OblaRo.Data;

/// <summary>
/// Identifies the desired access to a database.
/// </summary>
public enum DatabaseAccess
{
    /// <summary>
    /// Unspecified. Access will depend on the context.
    /// </summary>
    Unspecified = ReadWrite,

    /// <summary>
    /// Read-write access, the default.
    /// </summary>
    ReadWrite = 0,
    
    /// <summary>
    /// Read-only access.
    /// </summary>
    ReadOnly = 1,
}
