/*
 * Snapshot of a database health check: overall status, whether the check is still running, error
 * messages and optional per-table results. The static Ok and Pending helpers build the usual
 * starting states, and DatabaseTableHealthInfo holds one record source's result.
 */
namespace OblaRo.Data;


public class DatabaseHealthInfo
{
    /// <summary>
    /// A single error string becomes a one-element array; a null error becomes an empty array
    /// through the main constructor.
    /// </summary>
    public DatabaseHealthInfo(
        DatabaseHealthCheckLevel level,
        bool isOk,
        bool isPending,
        string? error
    ) : this(level, ReadOnlyArray<DatabaseTableHealthInfo>.Empty, isOk, isPending, error is null ? null : error.AsReadOnlyArrayOf())
    { }


    public DatabaseHealthInfo(
        DatabaseHealthCheckLevel level,
        bool isOk = true,
        bool isPending =   false,
        IReadOnlyArray<string>? errors = null
    ) : this(level, ReadOnlyArray<DatabaseTableHealthInfo>.Empty, isOk, isPending, errors)
    { }


    public DatabaseHealthInfo(
        DatabaseHealthCheckLevel level,
        IReadOnlyArray<DatabaseTableHealthInfo> tables,
        bool isOk = true,
        bool isPending = false,
        IReadOnlyArray<string>? errors = null
    )
    {
        Tables = tables;
        // Errors is never null: a null argument becomes an empty array.
        Errors = errors ?? ReadOnlyArray<string>.Empty;
        IsOk = isOk;
        IsPending = isPending;
        HealthCheckLevel = level;
    }

    /// <summary>
    /// For any level above None, returns one passing table entry for each of the ten record source
    /// locations; at None it returns no table entries.
    /// </summary>
    public static DatabaseHealthInfo Ok(DatabaseHealthCheckLevel level)
    {
        return level > DatabaseHealthCheckLevel.None
            ? new(level, [
                new(RecordSourceLocation.L1Media),
                new(RecordSourceLocation.L2Media),
                new(RecordSourceLocation.L3Media),
                new(RecordSourceLocation.L4Media),
                new(RecordSourceLocation.CaseProperties),
                new(RecordSourceLocation.Highlighters),
                new(RecordSourceLocation.Limits),
                new(RecordSourceLocation.Notebooks),
                new(RecordSourceLocation.Transcripts),
                new(RecordSourceLocation.Users),
            ])
            : new(level);
    }

    /// <summary>
    /// Same ten locations as Ok, but the overall result is not OK and is pending, while each table
    /// entry keeps its default IsOk of true.
    /// </summary>
    public static DatabaseHealthInfo Pending(DatabaseHealthCheckLevel level)
    {
        return level > DatabaseHealthCheckLevel.None
            ? new(level,  [
                new(RecordSourceLocation.L1Media),
                new(RecordSourceLocation.L2Media),
                new(RecordSourceLocation.L3Media),
                new(RecordSourceLocation.L4Media),
                new(RecordSourceLocation.CaseProperties),
                new(RecordSourceLocation.Highlighters),
                new(RecordSourceLocation.Limits),
                new(RecordSourceLocation.Notebooks),
                new(RecordSourceLocation.Transcripts),
                new(RecordSourceLocation.Users)
            ], isOk: false, isPending: true)
            : new(level, isOk: false, isPending: true);
    }

    public IReadOnlyArray<string> Errors { get; }

    public IReadOnlyArray<DatabaseTableHealthInfo> Tables { get; }

    public DatabaseHealthCheckLevel HealthCheckLevel { get; }

    public bool IsOk { get; }

    public bool  IsPending { get; }
}


/// <summary>
/// Per-source result; IsOk defaults to true, RecordCount stays null unless a count is given, and
/// errors default to an empty array.
/// </summary>
public readonly struct DatabaseTableHealthInfo(
    RecordSourceLocation source,
    bool isOk = true,
    int? recordCount = null,
    IReadOnlyArray<string>? errors = null
)
{
    public RecordSourceLocation Source { get; } = source;
    public int? RecordCount { get; } = recordCount;
    public bool IsOk { get; } = isOk;
    public IReadOnlyArray<string> Errors { get; } = errors ?? ReadOnlyArray<string>.Empty;
}
