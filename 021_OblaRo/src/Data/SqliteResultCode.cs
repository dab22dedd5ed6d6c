namespace OblaRo.Data;

/// <summary>
/// SQLite result codes: primary codes in the low byte, extended codes above it.
/// </summary>
public enum SqliteResultCode
{
    Error = 1,
    Busy = 5,
    ReadOnly = 8,
    Interrupt = 9,
    IoErr = 10,
    Corrupt = 11,
    CantOpen = 14,
    NotADb = 26,

    /// <summary>SQLITE_ERROR_RETRY: a statement should be prepared again.</summary>
    Error_Retry = Error | (2 << 8),
}
