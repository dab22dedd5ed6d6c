/*
 * Reads and maintains records of an OblaRo case in SQLite: it loads records by id, totals media
 * durations, looks up child, attachment and depo ids, and recounts parents' children. Most methods
 * group their keys by kind and dispatch each group to a narrower helper query. Where key lists can
 * be long, the code splits them into batches of at most MaxInArgumentCount so each IN list stays
 * within size limits. Methods that catch exceptions pass them to HandleError, with the read-only
 * flag taken from txn.IsRetryAllowed, and then rethrow the original exception with its stack
 * intact.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Data
{
/// <summary>
/// Provides a way to create and interact with an OblaRo case stored in an SQLite database.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(ISqliteCaseDatabase))]
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
    #region Constants

    /// <summary>
    /// The SQLite error code returned when a virtual table, such as the search index, is corrupt.
    /// </summary>
    private const int SqliteCorruptVirtualTable = 267;

    #endregion

    #region Fields

    /// <summary>
    /// Whether the search index seems corrupt beyond repair.
    /// </summary>
    private volatile bool _hasSearchReplayFailed;

    /// <summary>
    /// Whether a replay operation is due to run.
    /// </summary>
    private volatile bool _isSearchReplayDue;

    /// <summary>
    /// The name of the search index table.
    /// </summary>
    internal const string SearchIndexTable = CaseDatabaseSchema.SearchIndexTable;

    /// <summary>
    /// The name of the search log table.
    /// </summary>
    internal const string SearchLogTable = CaseDatabaseSchema.SearchLogTable;

    /// <summary>
    /// The name of the legacy search index table.
    /// </summary>
    internal const string LegacySearchIndexTable = CaseDatabaseSchema.LegacySearchIndexTable;

    /// <summary>
    /// The integer value within the search log to perform a remove operation.
    /// </summary>
    internal const int SearchLogRemove = CaseDatabaseSchema.SearchLogRemove;

    /// <summary>
    /// The integer value within the search log to perform a add operation.
    /// </summary>
    internal const int SearchLogAdd = CaseDatabaseSchema.SearchLogAdd;

    /// <summary>
    /// The WHERE-clause fragment that restricts results to admitted records.
    /// </summary>
    private const string AdmittedL2OrL1Where = "(l2.AdmittedOn IS NOT NULL OR l1.AdmittedOn IS NOT NULL)";

    private DataRecordAdapter _previousMediaAdapter;

    private DataRecordAdapter _previousNotebookWithAttachmentAdapter;

    private DataRecordAdapter _previousAttachmentL1Adapter;

    private DataRecordAdapter _previousAttachmentL2Adapter;

    private DataRecordAdapter _previousAttachmentL3Adapter;

    #endregion

    #region SqliteCaseDatabase(path, settings, dataContext)

    /// <summary>
    /// Creates a new instance of a <see cref="SqliteCaseDatabase"/>.
    /// </summary>
    public SqliteCaseDatabase(string path, DatabaseSettings settings, IDataContext dataContext)
    : base(path, settings, dataContext)
    { }

    #endregion

    #region ICaseDatabase

    /// <summary>
    /// Selects a read-only array of records from the database and returns them.
    /// </summary>
    public IReadOnlyArray<IRecord> Select(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> keys,
        CancellationToken token = default)
    {
        // An empty key list returns at once, without checking the token or touching the database.
        if (keys.Count == 0)
        {
            return ReadOnlyArray<IRecord>.Empty;
        }

        token.ThrowIfCancellationRequested();

        // Maps each distinct requested id to the slot it first appears in, which fixes the order
        // and size of the result. For keys [A, B, A] the map is {A:0, B:1}, so the result has two
        // slots.
        var keyToIndexMap = keys.Distinct().Select((k, i) => (k, i)).ToDictionary();

        // A location column is needed because the query will have result of different types.
        var sources = new IRecordSource[]
        {
            DataContext.RecordSources.L1Media,
            DataContext.RecordSources.L2Media,
            DataContext.RecordSources.L3Media,
            DataContext.RecordSources.L4Media,
            DataContext.RecordSources.Limits,
            DataContext.RecordSources.Transcripts,
        };

        // A sorted, deduplicated copy drives the queries, so the caller's key list is left
        // unchanged. FillAncestorIds then extends this copy with ids that were not asked for;
        // those rows are read too and dropped at the end.
        var sortedKeys = keys.ToList();
        sortedKeys.Sort();
        sortedKeys.Dedupe();
        FillAncestorIds(sortedKeys);

        // Groups the query keys by record source. Inside the row callback this grouping only
        // confirms that a returned row's source had keys requested.
        var keysBySource = sortedKeys.GroupBy(GetRecordSource).ToReadOnlyDictionary();

        // Sources are keyed by the first two characters of their Location, and each row's location
        // column is matched against these prefixes. Two sources sharing a prefix would make
        // ToDictionary throw on the duplicate key.
        var sourcesByLocation = sources.ToDictionary(s => s.Location[..2]);
        // This alias is passed to CreateBulkSelectSql and read back from each row under the same
        // name, so the two uses must stay in step.
        const string locationColumn = "__RSLoc";
        var recordSource = sources[0];
        var records = new List<IRecord>();

        // Notebooks, such as the entries filed with a media record, are read from their own table:
        // the bulk select reads media, limits and transcripts only.
        var notebookKeys = sortedKeys.Where(k => k.IsNotebook()).Select(k => k.PrimaryKey).ToArray();
        // Notebook rows come from a separate Select call that filters on their primary keys, and
        // that call is made only when at least one notebook key exists.
        if (notebookKeys.Length > 0)
            records.AddRange(Select(txn, DataContext.RecordSources.Notebooks, new RecordRange(new PrimaryKeyInFilter(notebookKeys)), token));

        // Each chunk of at most MaxInArgumentCount non-notebook keys runs one bulk query, and
        // every chunk appends its rows to the same records list.
        foreach (var chunk in sortedKeys.Where(k => !k.IsNotebook()).Chunk(MaxInArgumentCount))
        {
            var sql = CreateBulkSelectSql(chunk, locationColumn);

            SelectValue<IRecord >(txn, sql, (
                ITransaction transaction,
                IDataRecord reader,
                out IRecord record,
                CancellationToken cancellationToken) =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A row whose location prefix matches none of the six sources yields no record.
                if (sourcesByLocation.TryGetValue(reader.GetString(reader.GetOrdinal(locationColumn)), out var source) == false)
                {
                    // This should not happen but just it case.
                    record = null;
                    return false;
                }

                // A row whose source had no requested keys aborts the whole select with an
                // exception, rather than being skipped.
                if (keysBySource.TryGetValue(source, out var keys) == false)
                {
                    throw new Exception("Could not find keys for the source.");
                }

                // Every row is read: rows of ids that were not asked for (ancestors) are needed by
                // AssignAssociatedRecords and are dropped from the result below.
                record = source.CreateRecord(reader);
                return true;
            }, records, token);
        }
        
        // Equivalent records are collapsed before associations are assigned and before the slot
        // mapping below, which logs and skips a second record that lands in a slot already filled.
        records.DedupeByEquivalence();
        // Links records to one another using the full list, ancestors included; the HasParent
        // check below depends on this having run.
        AssignAssociatedRecords(records, token);

        // One slot per distinct requested id; ancestor records have no slot and are dropped in the
        // loop.
        var recordsToReturn = new IRecord[keyToIndexMap.Keys.Count];
        var numberOfItemsPopulated = 0;

        foreach (var record in records)
        {
            token.ThrowIfCancellationRequested();

            // A child that requires a parent but got none during assignment is left out, so it
            // counts as missing in the warning below.
            if (record is IChildRecord { IsParentRequired: true } childRecord && ((IHierarchic)record).HasParent == false)
            {
                // Omit records that do have a parent but the parent wasn't found.
                continue;
            }

            if (keyToIndexMap.TryGetValue(record.DatabaseId, out var i))
            {
                // A second record for an id that already has one is logged and ignored, so the
                // first record for an id wins.
                if (recordsToReturn[i] != null)
                {
                    Log.Warning("Record already populated at index.");
                    continue;
                }

                recordsToReturn[i] = record;
                numberOfItemsPopulated++;
            }
        }

        // For example, five distinct keys with three records placed logs "Failed to retrieve 2
        // records."
        if (numberOfItemsPopulated < recordsToReturn.Length)
        {
            var number = recordsToReturn.Length - numberOfItemsPopulated;
            Log.Warning($"Failed to retrieve {number} records.");
        }

        // Empty slots are removed, so a missing record shortens the result. For keys [A, B, C]
        // with B missing the result is [A, C]: order follows the input, but positions no longer
        // line up with it.
        return recordsToReturn.WhereNotNull().ToReadOnly();
    }

    /// <summary>
    /// Selects the total duration of audiovisual records with the specified keys.
    /// </summary>
    public TimeSpan SelectDuration(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> keys,
        CancellationToken token = default)
    {
        // No keys means no duration, and the database is not queried.
        if (keys.Count == 0)
        {
            return TimeSpan.Zero;
        }

        try
        {
            var avKeys = keys.Where(k => k.Is<IAudiovisualRecord>()).ToReadOnly();
            // A segment or clip whose root is already among the audiovisual keys is skipped,
            // because its time is already counted through that root.
            var scrKeys = keys.Where(k => (k.Is<ISegmentRecord>() || k.Is<IClipRecord>()) && avKeys.Contains(k.FindRoot()) == false).ToReadOnly();
            var scnKeys = keys.Where(k => k.IsScript() || k.IsScene()).ToReadOnly();
            var attKeys = keys.Where(k => k.IsNotebook()).ToReadOnly();
            // Only notebook keys are passed here, so SelectAttachmentIds takes only its notebook
            // branch.
            var attIds = SelectAttachmentIds(txn, attKeys, token);

            // Attachment media are added to the same three groups under the same rules. Because
            // avKeys is extended first, a segment whose root arrived as an attachment is also
            // skipped.
            if (attIds.Count > 0)
            {
                var attMedKeys = attIds.SelectToReadOnly(k => k.DatabaseId);
                avKeys = avKeys.Concat(attMedKeys.Where(k => k.Is<IAudiovisualRecord>())).ToReadOnly();
                scrKeys = scrKeys.Concat(attMedKeys.Where(k => (k.Is<ISegmentRecord>() || k.Is<IClipRecord>()) && avKeys.Contains(k.FindRoot()) == false)).ToReadOnly();
                scnKeys = scnKeys.Concat(attMedKeys.Where(k => k.IsScript() || k.IsScene())).ToReadOnly();
            }

            var duration = TimeSpan.Zero;

            if (avKeys.Count > 0)
            {
                var avPrimaryKeys = avKeys.SelectToReadOnly(k => k.PrimaryKey);
                // Looks up descendants through the L2Media source, which makes SelectDescendantIds
                // take its L2 branch. Only descendant ids whose Count is 2 are summed.
                var l2KeysOfAuxMedia = SelectDescendantIds(txn, DataContext.RecordSources.L2Media, avPrimaryKeys, token).Where(k => k.Count == 2).ToReadOnly();
                duration += SelectAudiovisualDuration(txn, l2KeysOfAuxMedia, token);
            }

            if (scrKeys.Count > 0)
            {
                duration += SelectAudiovisualDuration(txn, scrKeys, token);
            }

            if (scnKeys.Count > 0)
            {
                // Scene and script time is computed separately from media time, and the three
                // partial totals are added.
                duration += SelectSceneDuration(txn, scnKeys, token);
            }

            return duration;
        }
        catch (Exception error)
        {
            // The error is reported and then rethrown with `throw;`, so the caller still sees the
            // original exception and stack.
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    /// <summary>
    /// Selects the child IDs of records with the specified keys.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectDescendantIds(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<int> keys,
        CancellationToken token = default)
    {
        try
        {
            var recordType = source.RecordType;

            // Checks run in a fixed order and the first interface the record type implements wins.
            // L4 media and any other type fall through to an empty result, not an error.
            if (typeof(IL1Media).IsAssignableFrom(recordType))
            {
                return SelectL1MediaDescendantKeys(txn, keys, token);
            }

            if (typeof(IL2Media).IsAssignableFrom(recordType))
            {
                return SelectL2MediaDescendantKeys(txn, keys, token);
            }

            if (typeof(IL3Media).IsAssignableFrom(recordType))
            {
                return SelectL3MediaDescendantKeys(txn, keys, token);
            }

            if (typeof(Notebook).IsAssignableFrom(recordType))
            {
                return SelectNotebookDescendantKeys(txn, keys, token);
            }

            return ReadOnlyArray<DatabaseId>.Empty;
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    /// <summary>
    /// Selects the IDs of records with the specified keys.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectIds(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<int> keys,
        CancellationToken token = default)
    {
        try
        {
            var recordType = source.RecordType;

            // Same dispatch as SelectDescendantIds but with an L4 branch. Any type that matches no
            // branch yields an empty array.
            if (typeof(IL1Media).IsAssignableFrom(recordType))
            {
                return SelectL1MediaKeys(txn, keys, token);
            }

            if (typeof(IL2Media).IsAssignableFrom(recordType))
            {
                return SelectL2MediaKeys(txn, keys, token);
            }

            if (typeof(IL3Media).IsAssignableFrom(recordType))
            {
                return SelectL3MediaKeys(txn, keys, token);
            }

            if (typeof(IL4Media).IsAssignableFrom(recordType))
            {
                return SelectL4MediaKeys(txn, keys, token);
            }

            if (typeof(Notebook).IsAssignableFrom(recordType))
            {
                return SelectNotebookKeys(txn, keys, token);
            }

            return ReadOnlyArray<DatabaseId>.Empty;
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }


    /// <summary>
    /// Selects the attachment IDs of records with the specified keys.
    /// </summary>
    public IReadOnlyArray<MediaDatabaseKey> SelectAttachmentIds(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> keys,
        CancellationToken token = default)
    {
        // An empty input returns at once without touching the database.
        if (keys.Count == 0)
        {
            return ReadOnlyArray<MediaDatabaseKey>.Empty;
        }

        try
        {
            // Results from the three kinds are appended in order (scene, then link, then notebook)
            // and are not deduplicated.
            var attachmentIds = new List<MediaDatabaseKey>();

            // Select keys from scene attachments

            var scriptAndSceneKeys = keys
                .Where(k => k.IsScript() || k.IsScene())
                .ToReadOnly();

            if (scriptAndSceneKeys.Count > 0)
            {
                // Scripts and scenes are passed as full DatabaseIds, while the link and notebook
                // helpers below receive primary keys only.
                var siIds = SelectSceneAttachmentIds(txn, scriptAndSceneKeys, token);
                attachmentIds.AddRange(siIds);
            }

            // Select keys from link attachments

            var linkKeys = keys
                .Where(k => k.IsMedia(MediaType.VideoLink))
                .Select(k => k.PrimaryKey).ToReadOnly();

            // Only media of type VideoLink are treated as link records.
            if (linkKeys.Count > 0)
            {
                var liIds = SelectLinkAttachmentIds(txn, linkKeys, token);
                attachmentIds.AddRange(liIds);
            }

            // Select keys from notebook attachments

            var noteKeys = keys
                .Where(k => k.IsNotebook())
                .Select(k => k.PrimaryKey).ToReadOnly();

            if (noteKeys.Count > 0)
            {
                var niIds = SelectNotebookAttachmentIds(txn, noteKeys, token);
                attachmentIds.AddRange(niIds);
            }

            return attachmentIds.AsReadOnlyArray();
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    /// <summary>
    /// Updates the Children field for the parents with the specified primary keys and returns a read-only array
    /// of updated parents.
    /// </summary>
    public IReadOnlyArray<int> UpdateChildCounts(
        ITransaction txn,
        IRecordSource source,
        IReadOnlyArray<int> parentPrimaryKeys,
        CancellationToken token = default)
    {
        // Cancellation is checked once, before any work; the batch loops below do not check the
        // token.
        token.ThrowIfCancellationRequested();

        // A source without a child source, or an empty key list, returns an empty array without
        // querying.
        var childSource = ((IRecordSourceProvider)DataContext.RecordSources).GetChildSource(source);

        if (childSource == null || parentPrimaryKeys.Count == 0)
        {
            return ReadOnlyArray<int>.Empty;
        }

        try
        {
            // Table and field names come from the source metadata and are interpolated directly
            // into the SQL text.
            var childParentForeignKeyField = childSource.FieldInfo.ParentForeignKeyField.Name;
            var parentPrimaryKeyField = source.FieldInfo.PrimaryKeyField.Name;
            var childTableName = childSource.Location;
            var parentTableName = source.Location;
            
            GetDb(txn, out var dbc, out var dbt);
            using var dbcommand = dbc.CreateCommand();
            dbcommand.Transaction = dbt;

            // Every requested parent starts with a count of 0. A duplicate key in
            // parentPrimaryKeys makes Dictionary.Add throw.
            var targetItems = new Dictionary<int, int>();

            foreach (var primaryKey in parentPrimaryKeys)
            {
                targetItems.Add(primaryKey, 0);
            }

            // Keys are integers joined into a literal IN list, one batch at a time, and the same
            // command object is reused for every statement.
            foreach (var batch in parentPrimaryKeys.Batch(MaxInArgumentCount))
            {
                // First select count of children and parent child count can be different.
                var keysAsString = string.Join(",", batch);
                dbcommand.CommandText =
                $"SELECT {parentPrimaryKeyField}, Children\r\n" +
                $"FROM {parentTableName}\r\n" +
                $"WHERE {parentPrimaryKeyField} IN ({keysAsString})";

                using (var reader = dbcommand.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Records the stored Children value before the recount. A key with no
                        // parent row keeps its initial 0.
                        if (TryGetCountByKey(reader, out var countByKey))
                        {
                            targetItems[countByKey.Item1] += countByKey.Item2;
                        }
                    }
                }

                // Update parent children
                dbcommand.CommandText =
                $"UPDATE {parentTableName}\r\n" +
                $"SET Children = (\r\n" +
                $"  SELECT COUNT(*)\r\n" +
                $"  FROM {childTableName} c\r\n" +
                $"  WHERE c.{childParentForeignKeyField} = {parentTableName}.{parentPrimaryKeyField}\r\n" +
                $")\r\n" +
                $"WHERE {parentPrimaryKeyField} IN ({keysAsString})";

                // The stored count is re-read only when the UPDATE touched rows. Keys whose count
                // did not change are removed: stored 3 and recount 3 drops the key, stored 3 and
                // recount 4 keeps it.
                if (dbcommand.ExecuteNonQuery() > 0)
                {
                    // Select the count just like the count was selected before.
                    dbcommand.CommandText =
                    $"SELECT\r\n" +
                    $"  {parentPrimaryKeyField}, \r\n" +
                    $"  Children\r\n" +
                    $"FROM\r\n" +
                    $"  {parentTableName}\r\n" +
                    $"WHERE\r\n" +
                    $"  {parentPrimaryKeyField} IN ({keysAsString})";

                    using (var reader = dbcommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (TryGetCountByKey(reader, out var countByKey))
                            {
                                if (targetItems.TryGetValue(countByKey.Item1, out var count))
                                {
                                    if (count == countByKey.Item2)
                                    {
                                        // The counts are the same, do not return it.
                                        targetItems.Remove(countByKey.Item1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            
            // Keys that were updated.
            var results = targetItems.Keys.ToReadOnly(); 

            // Updated modified date.
            dbcommand.Parameters.Clear();
            // The command is reused, so earlier parameters are cleared first. The time is taken
            // once, so every batch is stamped with the same ModifiedOn.
            dbcommand.Parameters.Add(CreateParameter("@ModifiedOn", new DataValue(DateTime.UtcNow)));
            dbcommand.Parameters.Add(CreateParameter("@ModifiedBy", new DataValue(txn.UserId)));

            // Only the parents left in results get their modified stamp updated.
            foreach (var batch in results.Batch(MaxInArgumentCount))
            {
                var keysAsString = string.Join(",", batch);
                dbcommand.CommandText =
                $"UPDATE \r\n" +
                $"  {parentTableName}\r\n" +
                $"SET\r\n" +
                $"  ModifiedOn=@ModifiedOn, \r\n" +
                $"  ModifiedBy=@ModifiedBy\r\n" +
                $"WHERE \r\n" +
                $"  {parentPrimaryKeyField} IN ({keysAsString})";

                dbcommand.ExecuteNonQuery();
            }

            return results;
        }
        catch (Exception error)
        {
            // Unlike the read methods here, this one passes isPersistent: true to HandleError.
            HandleError(error, readOnly: txn.IsRetryAllowed, isPersistent: true);

            throw;
        }
    }

    /// <summary>
    /// Selects the IDs of records that have attachments with the specified IDs.
    /// Additionally, descendants of those attachments may be fetched too.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectIdsHavingAttachment(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> attachmentIds,
        bool includeAttachmentDescendants = false,
        CancellationToken token = default)
    {
        try
        {
            // Only media attachment ids are considered; any other id in the input is ignored.
            var attMedIds = attachmentIds.Where(a => a.IsMedia()).ToReadOnly();
            var medKeys = SelectMediaKeysHavingAttachment(txn, attMedIds, includeAttachmentDescendants, token);
            var mediaIds = attMedIds.Concat(medKeys).ToReadOnly();
            // Notebooks are searched using the attachment ids together with the media found to
            // hold them. This means a notebook holding such a media is found too.
            var notaKeys = SelectNotebookKeysHavingAttachment(txn, mediaIds, includeAttachmentDescendants, token);
            // The attachment ids passed in are not part of the result; only their holders are
            // returned.
            return medKeys.Concat(notaKeys).ToReadOnly();
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    /// <summary>
    /// Gets the number of direct child media records under parents based on ID types.
    /// </summary>
    public Dictionary<MediaType, int> SelectDescendantCounts(
        ITransaction txn,
        MediaType l1MediaType,
        IReadOnlyArray<int> keys,
        CancellationToken token = default)
    {
        // A non-L1 media type throws before any other check, even when keys is empty.
        if (l1MediaType.IsL1MediaType() == false)
        {
            throw new ArgumentException("Media must be of L1 type.");
        }
        
        var counts = new Dictionary<MediaType, int>();

        if (keys.Count == 0)
        {
            return counts;
        }

        try
        {
            // Builds WHERE clauses for the same keys against two columns. The guard makes sure
            // both lists have the same number of batches, so index i pairs the parent clause with
            // its child clause.
            var parentWheres = GetWhereClausesForIntegerInAny("l1.AutoId", keys);
            var childWheres = GetWhereClausesForIntegerInAny("l2.L1Id", keys);

            var areCountsEqual = parentWheres.Count == childWheres.Count;
            Guard.IsTrue(areCountsEqual);

            var batchCount = parentWheres.Count;
            var l2VideoIdType = l1MediaType.GetL2MediaType();
            var l3MediaType = l1MediaType.GetL3MediaType();
            var l4MediaType = l1MediaType.GetL4MediaType();
            var l4UnionStatement = string.Empty;

            // Only when the L4 type is VideoLink does the query add an L4 row, which sums the
            // Children of the L3 rows.
            if (l4MediaType == MediaType.VideoLink)
            {
                l4UnionStatement = $"UNION ALL \r\n" +
                    $"  SELECT {(int)l4MediaType} mediaType, sum(children) from l3";
            }

            for (var i = 0; i < batchCount; i++)
            {
                // Per batch the query counts the L1 rows for the L1 type and sums their Children
                // for the L2 type. It counts the L3 rows joined under matching L2 rows for the L3
                // type, and adds the optional L4 row.
                var sql = $"WITH l1 as (\r\n" +
                    $"  SELECT\r\n" +
                    $"    Children\r\n" +
                    $"  FROM\r\n" +
                    $"    L1media l1\r\n" +
                    $"  WHERE\r\n" +
                    $"    {parentWheres[i]}\r\n" +
                    $"),\r\n" +
                    $"l3 as (\r\n" +
                    $"  SELECT \r\n" +
                    $"    l3.l2id, l3.Children \r\n" +
                    $"  FROM \r\n" +
                    $"    L2media l2\r\n" +
                    $"  INNER JOIN L3media l3\r\n" +
                    $"    ON l3.l2id = l2.autoId\r\n" +
                    $"  WHERE\r\n" +
                    $"    {childWheres[i]}\r\n" +
                    $")\r\n" +
                    $"SELECT {(int)l1MediaType} mediatype, count(*) count from l1 \r\n" +
                    $"UNION ALL\r\n" +
                    $"SELECT {(int)l2VideoIdType} mediatype, sum(children) count from l1\r\n" +
                    $"UNION ALL \r\n" +
                    $"select {(int)l3MediaType} mediaType, count(l2id) from l3 \r\n" +
                    l4UnionStatement;

                // Rows are read through TryGetCountByKey as (media type, count) pairs.
                var recordCounts = SelectValue(txn, sql, TryGetCountByKey, readOnly: false, token);

                // Counts add up across batches: an L1 count of 2 in one batch and 3 in the next
                // gives 5.
                foreach (var recordCount in recordCounts)
                {
                    var mediaType = (MediaType)recordCount.Item1;
                    if (counts.ContainsKey(mediaType) == false)
                    {
                        counts.Add(mediaType, recordCount.Item2);
                    }
                    else
                    {
                        counts[mediaType] += recordCount.Item2;
                    }
                }
            }

            return counts;
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    /// <summary>
    /// Selects the IDs associated with L4 depo under L3 parents with a specified scene/script ID. 
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectDepoDescendantIdsByScene(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> scriptOrSceneIds,
        CancellationToken token = default)
    {
        try
        {
            var results = new List<DatabaseId>();

            // Select IDs in batches to avoid SQLITE size limit.
            foreach (var batch in scriptOrSceneIds.Batch(MaxInArgumentCount))
            {
                // Get WHERE clauses to query for all the IDs.
                var attach = TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", batch, out var clause);

                if (attach == false)
                {
                    continue;
                }

                // Splits each DepoVideo L2 row's SourceId on its dots into three integers; for
                // example, 12.34.56 gives l1id 12, l2id 34 and l3id 56. The LEFT OUTER JOIN keeps
                // an L3 with no L4 rows, with a null l4id, and every row is tagged with the Depo
                // type.
                var sql = $" SELECT\r\n" +
                $"   {(int)MediaType.Depo} l1type,\r\n" +
                $"   t.l1id,\r\n" +
                $"   t.l2id,\r\n" +
                $"   t.l3id,\r\n" +
                $"   l4.AutoId l4id\r\n" +
                $" FROM (\r\n" +
                $"   SELECT\r\n" +
                $"     SourceId,\r\n" +
                $"            cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id,\r\n" +
                $"     cast(substr(substr(SourceId,    instr(SourceId, '.') + 1), 0, \r\n" +
                $"           instr(substr(SourceId,    instr(SourceId, '.') + 1), '.')) AS INTEGER) l2id,\r\n" +
                $"     cast(substr(substr(SourceId,    instr(SourceId, '.') + 1), \r\n" +
                $"           instr(substr(SourceId,    instr(SourceId, '.') + 1), '.') + 1) AS INTEGER) l3id\r\n" +
                $"   FROM\r\n" +
                $"     l2media l2\r\n" +
                $"   WHERE\r\n" +
                $"     ({clause})\r\n" +
                $"     AND SourceType = {(int)MediaType.DepoVideo}\r\n" +
                $" ) t\r\n" +
                $" LEFT OUTER JOIN\r\n" +
                $"   l4media l4 ON l4.l3id = t.l3id";

                // Each batch's rows are appended to the shared results list.
                SelectValue(txn, sql, TryGetMediaDatabaseId, results, token);
            }
            
            // The collected ids are passed to IncludeAncestorIds with an argument of 3 before
            // being returned.
            return IncludeAncestorIds(results, 3).AsReadOnlyArray();
        }
        catch (Exception error)
        {
            HandleError(error, readOnly: txn.IsRetryAllowed);

            throw;
        }
    }

    #endregion
}
}
