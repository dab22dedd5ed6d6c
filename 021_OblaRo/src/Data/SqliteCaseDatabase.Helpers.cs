using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Short forms used by the case queries: error handling without a record source, and the SQL
/// expressions of <see cref="FileDatabase.Expr"/>.
/// </summary>
public partial class SqliteCaseDatabase
{
    /// <summary>
    /// Hands a failure that concerns no single record source to the database error handling.
    /// <paramref name="readOnly"/> marks a failure while reading; a persistent failure is never
    /// retried.
    /// </summary>
    protected void HandleError(Exception e, bool isRetriable = true, bool readOnly = false, bool isPersistent = false)
        => HandleError(e, null!, isRetriable && !isPersistent, !readOnly);

    /// <summary>
    /// As <see cref="SqliteDatabase.HandleError(Exception, IRecordSource, bool, bool)"/> for a read.
    /// </summary>
    protected void HandleError(Exception e, IRecordSource? source, bool canRetry)
        => HandleError(e, source!, canRetry, false);

    /// <summary>
    /// The record source whose table holds the record identified by <paramref name="id"/>: the
    /// media level of a media id, otherwise the source of its record type.
    /// </summary>
    private IRecordSource GetRecordSource(DatabaseId id)
    {
        var sources = DataContext.RecordSources;
        if (id.IsL1Media()) return sources.L1Media;
        if (id.IsL2Media()) return sources.L2Media;
        if (id.IsL3Media()) return sources.L3Media;
        if (id.IsL4Media()) return sources.L4Media;
        var type = id.RecordType;
        return sources.All.FirstOrDefault(s => type is not null && s.IsSourceForAnyType(type))
            ?? throw new ArgumentException($"No record source holds {id}.", nameof(id));
    }

    private string Or(IEnumerable<string> expressions) => Expr.Or(expressions);

    private string FilterTextMatches(string fieldName, string value) => Expr.FilterTextMatches(fieldName, value);

    private string FilterTextMatchesAny(string fieldName, IReadOnlyList<string> values) => Expr.FilterTextMatchesAny(fieldName, values);

    private string FilterTextContains(string fieldName, string value) => Expr.FilterTextContains(fieldName, value);
}
