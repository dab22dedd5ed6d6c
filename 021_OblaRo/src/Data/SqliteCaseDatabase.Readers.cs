using System.Data;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Runs the case queries and reads their rows.
/// </summary>
public partial class SqliteCaseDatabase
{
    /// <summary>
    /// Reads a value from a row, in the context of the transaction; false skips the row.
    /// </summary>
    protected delegate bool SelectValueDelegate<T>(ITransaction txn, IDataRecord record, out T value, CancellationToken token);

    /// <summary>
    /// Runs <paramref name="sql"/> and returns the value read from each row that
    /// <paramref name="tryGetValue"/> accepts.
    /// </summary>
    protected IReadOnlyArray<T> SelectValue<T>(ITransaction txn, string sql, TryGetValueDelegate<T> tryGetValue, bool readOnly = true, CancellationToken token = default)
    {
        var results = new List<T>();
        SelectValue(txn, sql, tryGetValue, results, token);
        return results.AsReadOnlyArray();
    }

    /// <summary>
    /// Runs <paramref name="sql"/> and adds to <paramref name="results"/> the value read from each
    /// row that <paramref name="tryGetValue"/> accepts; returns the number added.
    /// </summary>
    protected int SelectValue<T>(ITransaction txn, string sql, TryGetValueDelegate<T> tryGetValue, ICollection<T> results, CancellationToken token = default)
        => SelectValue<T>(txn, sql, (ITransaction _, IDataRecord r, out T v, CancellationToken _) => tryGetValue(r, out v), results, token);

    protected int SelectValue<T>(ITransaction txn, string sql, SelectValueDelegate<T> tryGetValue, ICollection<T> results, CancellationToken token = default)
    {
        GetDb(txn, out _, out IDbTransaction dbTransaction);
        using var cmd = dbTransaction.CreateCommand();
        cmd.CommandText = sql;
        using var cancel = WatchForCancellation(cmd, token);
        var count = 0;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            token.ThrowIfCancellationRequested();
            if (tryGetValue(txn, reader, out var value, token))
            {
                results.Add(value);
                count++;
            }
        }

        return count;
    }

    #region Readers

    private static bool IsNull(IDataRecord r, int i) => i >= r.FieldCount || r.IsDBNull(i);

    private static int GetInt(IDataRecord r, int i) => IsNull(r, i) ? 0 : Convert.ToInt32(r.GetValue(i));

    private static int GetInt(IDataRecord r, string name) => GetInt(r, r.GetOrdinal(name));

    /// <summary>
    /// A media database id from a media type and the keys of levels 1 to 4 (0 past the last level).
    /// </summary>
    private static DatabaseId ReadMediaDatabaseId(IDataRecord r, int first)
    {
        var mediaType = (MediaType)GetInt(r, first);
        var rootType = MediaRecord.ToType(mediaType.GetL1MediaType());
        var ids = Enumerable.Range(first + 1, 4).Select(i => GetInt(r, i)).TakeWhile(k => k > 0).ToArray();
        return rootType is null || ids.Length == 0 ? DatabaseId.Empty : new DatabaseId(rootType, ids);
    }

    private static DatabaseId? ReadOptionalMediaDatabaseId(IDataRecord r, string prefix)
    {
        var ordinal = r.GetOrdinal(prefix + "_mediaType");
        var id = ReadMediaDatabaseId(r, ordinal);
        return id.IsEmpty ? null : id;
    }

    /// <summary>
    /// Columns: media type, level 1 to 4 keys.
    /// </summary>
    protected static bool TryGetMediaDatabaseId(IDataRecord record, out DatabaseId id)
    {
        id = ReadMediaDatabaseId(record, 0);
        return !id.IsEmpty;
    }

    /// <summary>
    /// Columns: media type, level 1 to 4 keys, level 1 barcode, level 2 to 4 barcode ids.
    /// </summary>
    protected static bool TryGetMediaDatabaseKey(IDataRecord record, out MediaDatabaseKey key)
    {
        key = default;
        var id = ReadMediaDatabaseId(record, 0);
        if (id.IsEmpty)
            return false;

        var barcode = IsNull(record, 5) ? string.Empty : record.GetString(5);
        var barcodeIds = Enumerable.Range(6, 3).Select(i => GetInt(record, i)).Take(id.Count - 1).ToArray();
        key = new MediaDatabaseKey(id, barcodeIds.Length switch
        {
            0 => new MediaId(barcode),
            1 => new MediaId(barcode, barcodeIds[0]),
            2 => new MediaId(barcode, barcodeIds[0], barcodeIds[1]),
            _ => new MediaId(barcode, barcodeIds[0], barcodeIds[1], barcodeIds[2]),
        });
        return true;
    }

    /// <summary>
    /// Columns: as <see cref="TryGetMediaDatabaseKey"/>, then duration (seconds), relative path,
    /// file name.
    /// </summary>
    protected static bool TryGetSegmentSummary(IDataRecord record, out SegmentSummary summary)
    {
        summary = null!;
        if (!TryGetMediaDatabaseKey(record, out var key))
            return false;

        var folder = IsNull(record, 10) ? string.Empty : record.GetString(10);
        var filename = IsNull(record, 11) ? string.Empty : record.GetString(11);
        summary = new SegmentSummary
        {
            Key = key,
            Duration = TimeSpan.FromSeconds(IsNull(record, 9) ? 0 : record.GetDouble(9)),
            RelativePath = System.IO.Path.Combine(folder, filename),
        };
        return true;
    }

    /// <summary>
    /// Columns: media type and level 1 to 4 keys of the found media, of its scene and of its link.
    /// </summary>
    protected static bool TryGetRecordSearchResult(IDataRecord record, out RecordSearchResult result)
    {
        result = null!;
        var media = ReadOptionalMediaDatabaseId(record, "media");
        if (media is null)
            return false;

        result = new RecordSearchResult(media.Value, ReadOptionalMediaDatabaseId(record, "scene"), ReadOptionalMediaDatabaseId(record, "link"));
        return true;
    }

    /// <summary>
    /// Columns: media type, level 1 to 4 keys, a number.
    /// </summary>
    /// <remarks>A field, not a method, so that SelectValue can infer the value type from it.</remarks>
    protected static readonly TryGetValueDelegate<Tuple<DatabaseId, int>> TryGetIntegerByMediaDatabaseId =
        (IDataRecord record, out Tuple<DatabaseId, int> value) =>
        {
            var id = ReadMediaDatabaseId(record, 0);
            value = Tuple.Create(id, GetInt(record, 5));
            return !id.IsEmpty;
        };

    /// <summary>
    /// Columns: two media database ids (media type and level 1 to 4 keys each).
    /// </summary>
    protected static readonly TryGetValueDelegate<Tuple<DatabaseId, DatabaseId>> TryGetTwoMediaDatabaseIds =
        (IDataRecord record, out Tuple<DatabaseId, DatabaseId> value) =>
        {
            var first = ReadMediaDatabaseId(record, 0);
            var second = ReadMediaDatabaseId(record, 5);
            value = Tuple.Create(first, second);
            return !first.IsEmpty && !second.IsEmpty;
        };

    /// <summary>
    /// Columns: highlighter id, designation count, total duration (seconds).
    /// </summary>
    protected static bool TryGetDesignationSummary(IDataRecord record, out DesignationSummary summary)
    {
        summary = new DesignationSummary
        {
            HighlighterId = GetInt(record, 0),
            DesignationCount = GetInt(record, 1),
            Duration = TimeSpan.FromSeconds(IsNull(record, 2) ? 0 : record.GetDouble(2)),
        };
        return true;
    }

    /// <summary>
    /// Columns: a key and a count (NULL counts as 0).
    /// </summary>
    protected static readonly TryGetValueDelegate<Tuple<int, int>> TryGetCountByKey =
        (IDataRecord record, out Tuple<int, int> value) =>
        {
            value = Tuple.Create(GetInt(record, 0), GetInt(record, 1));
            return !IsNull(record, 0);
        };

    protected static bool TryGetNumber(IDataRecord record, out double value)
    {
        value = IsNull(record, 0) ? 0 : record.GetDouble(0);
        return !IsNull(record, 0);
    }

    protected static bool TryGetString(IDataRecord record, out string value)
    {
        value = IsNull(record, 0) ? string.Empty : record.GetString(0);
        return !IsNull(record, 0);
    }

    /// <summary>
    /// Columns: the L1Media fields; the row is read as a script.
    /// </summary>
    protected bool TryGetScript(IDataRecord record, out IScriptRecord script)
    {
        script = (DataContext.RecordSources.L1Media.CreateRecord(record) as IScriptRecord)!;
        return script is not null;
    }

    /// <summary>
    /// Columns: a notebook and its descendants down one path (n1, n2, ...), read as the database id
    /// of the deepest one.
    /// </summary>
    protected static bool TryGetNotebookDatabaseId(IDataRecord record, out DatabaseId id)
    {
        var keys = Enumerable.Range(0, record.FieldCount).Select(i => GetInt(record, i)).TakeWhile(k => k > 0).ToArray();
        id = keys.Length == 0 ? DatabaseId.Empty : new DatabaseId(typeof(Notebook), keys);
        return !id.IsEmpty;
    }

    /// <summary>
    /// Columns: a notebook and its ancestors up to the root (n1, n2, ...), read as the database id
    /// of the notebook.
    /// </summary>
    protected static bool TryGetNotebookAscDatabaseId(IDataRecord record, out DatabaseId id)
    {
        var keys = Enumerable.Range(0, record.FieldCount).Select(i => GetInt(record, i)).TakeWhile(k => k > 0).Reverse().ToArray();
        id = keys.Length == 0 ? DatabaseId.Empty : new DatabaseId(typeof(Notebook), keys);
        return !id.IsEmpty;
    }

    #endregion
}
