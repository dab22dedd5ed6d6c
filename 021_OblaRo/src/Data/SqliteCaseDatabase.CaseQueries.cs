/*
 * Runs read queries against the case database that resolve scene keys, shared annotation records,
 * highlighter totals, segment summaries, file paths, notebook keys and record search hits. Most
 * methods split their input ids into groups of at most MaxInArgumentCount and put them straight
 * into SQL IN lists. Each group's rows are read through SelectValue with a row reader, and null
 * rows are dropped or the reader appends to a list. Dotted id strings are split into integer
 * fields inside SQL with nested substr and instr. Inside each try, errors go to HandleError with
 * the transaction's retry flag and are then rethrown.
 */
using Microsoft.Data.Sqlite;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace OblaRo.Data;

/// <summary>
/// SQLite data store for application data.
/// </summary>
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
    /// <summary>
    /// Maps each script and scene key to the id of the highlighter whose Limits row points at that
    /// scene. The inner query keeps only L2Media rows with SourceType L3 and takes the third dotted
    /// field of SourceId as the designation id. A trailing '.' is appended first so the last field
    /// always ends in a dot. For example, "5.12.40" becomes "5.12.40.", then "12.40.", then "40.",
    /// and it casts to 40. That value is joined to Limits.L3Id.
    /// </summary>
    public Dictionary<DatabaseId, int> SelectSceneIdsByHighlighterId(
        ITransaction txn,
        IReadOnlyArray<int> highlighterIds,
        CancellationToken token = default)
    {
        try
        {
            var result = new Dictionary<DatabaseId, int>();

            // Every group adds to the same dictionary, so a key repeated across groups is also
            // caught by the duplicate check below.
            foreach (var batch in highlighterIds.Batch(MaxInArgumentCount))
            {
                var sql = $"""
SELECT
  scripts.MediaType,
  scripts.AutoId l1,
  desSceneIds.AutoId l2,
  0 l3,
  0 l4,
  limits.HighlighterId
FROM
  l1media scripts
INNER JOIN(
  SELECT
    AutoId,
    L1id,
    CAST (substr(substr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), 
                  instr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), '.') + 1), 0, 
           instr(substr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1),
                  instr(substr(SourceId || '.', instr(SourceId || '.', '.') + 1), '.') + 1), '.') ) AS INTEGER) DesignationId
FROM
  L2Media
WHERE
  SourceType = {(int)MediaType.L3} 
  AND SourceId IS NOT NULL
) desSceneIds ON desSceneIds.L1id = scripts.AutoId
INNER JOIN
  Limits limits ON limits.L3Id = desSceneIds.DesignationId
WHERE limits.HighlighterId IN({string.Join(",", batch)})
""";

                // Columns are media type, l1 from scripts, l2 from the scene row, fixed zeros for
                // l3 and l4, then HighlighterId. Rows the reader returns as null are skipped.
                foreach (var t in SelectValue(txn, sql, TryGetIntegerByMediaDatabaseId, token: token)
                             .WhereNotNull())
                {
                    // Each scene key must map to exactly one highlighter. A second row with the
                    // same key goes to Guard.ThrowUnexpected instead of overwriting the first
                    // entry.
                    if (result.ContainsKey(t.Item1))
                    {
                        Guard.ThrowUnexpected(nameof(SelectSceneIdsByHighlighterId));
                    }

                    result.Add(t.Item1, t.Item2);
                }
            }

            return result;
        }
        catch (Exception e)
        {
            // The bare throw rethrows the original exception with its stack after HandleError has
            // seen it.
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Finds L3Treatment or L3Clip records whose Options JSON names a shared target, and keeps
    /// those whose target descends from any of the given ancestors. The ancestor ids are not used
    /// in SQL. The query reads every shared record, and the filtering happens in memory afterwards.
    /// </summary>
    public IReadOnlyArray<DatabaseId> SelectAnnotationRecordIdsBySharedL1Id(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> ancestorIds,
        CancellationToken token = default)
    {
        try
        {
            var l3Types = string.Join(",", 
                (int)MediaType.L3Treatment, 
                (int)MediaType.L3Clip);

            // The two halves differ only in the JSON path they read (first SharedTreatments or
            // first SharedClips entry), and UNION drops rows that both halves produce. The target
            // id "7.15.230" splits into l1id2 7, l2id2 15 and l3id2 230. Substr with start 0
            // returns one character fewer than its length argument, so each field stops just
            // before its dot. The target's media type column repeats the record's own l1 media
            // type.
            var sql = $""" 
 SELECT l1.MediaType l1type,
   l1.AutoId l1id,
   l2.AutoId l2id,
   l3.AutoId l3id,
   0 l4id,
   l1.MediaType l1type2,
          cast(substr(l3.shared_id, 0, instr(l3.shared_id, '.')) as integer) l1id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), 0,
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.')) AS INTEGER) l2id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1),
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id2,
   0 l4id2
 FROM (
     SELECT AutoId, L2id, json_extract(Options, '$.SharedTreatments[0]') shared_id
     FROM L3Media
     WHERE MediaType IN ({l3Types})
       AND Options is not null
   ) l3
   INNER JOIN
     l2media l2 ON l3.l2id = l2.AutoId
   INNER JOIN
     l1media l1 ON l2.l1id = l1.AutoId
   WHERE l3.shared_id is not null
 UNION
 SELECT l1.MediaType l1type,
   l1.AutoId l1id,
   l2.AutoId l2id,
   l3.AutoId l3id,
   0 l4id,
   l1.MediaType l1type2,
          cast(substr(l3.shared_id, 0, instr(l3.shared_id, '.')) as integer) l1id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), 0,
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.')) AS INTEGER) l2id2,
   cast(substr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1),
         instr(substr(l3.shared_id,    instr(l3.shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id2,
   0 l4id2
 FROM (
     SELECT AutoId, L2id, json_extract(Options, '$.SharedClips[0]') shared_id
     FROM L3Media
     WHERE MediaType IN ({l3Types})
       AND Options is not null
   ) l3
   INNER JOIN
     l2media l2 ON l3.l2id = l2.AutoId
   INNER JOIN
     l1media l1 ON l2.l1id = l1.AutoId
   WHERE l3.shared_id is not null
""";

            // Each row gives two ids: the record's own id in Item1 and the shared target's id in
            // Item2.
            var allRecords = SelectValue(txn, sql, TryGetTwoMediaDatabaseIds, token: token)
                .WhereNotNull()
                .ToList();

            // BinarySearch needs a list sorted by the same default ordering, so the ancestors are
            // sorted once here. This makes each ancestor lookup logarithmic.
            var sortedIds = ancestorIds
                .OrderBy(i => i)
                .ToList();

            var result = allRecords
                .Where(i => i.Item2.Ancestors.Any(
                    a => sortedIds.BinarySearch(a) >= 0))
                .Select(i => i.Item1)
                .ToList();

            var prefetch = new List<DatabaseId>();
            // The returned ids come from what FillIntermediateIds writes into prefetch for the
            // matched records. The matched list itself is not returned.
            FillIntermediateIds(result, prefetch, 3, false);
            return prefetch.AsReadOnlyArray();
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Returns, for each highlighter, the count and total Stop minus Start of its Limits rows on
    /// designations that hang off the given scripts or scenes. A group for which no where clause
    /// can be built is skipped. If no group yields a clause, the query does not run and an empty
    /// array is returned.
    /// </summary>
    public IReadOnlyArray<IDesignationSummary> SelectDesignationSummaries(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> scriptOrSceneIds,
        CancellationToken token = default)
    {
        try
        {
            var result = new List<DesignationSummary>();
            var clauses = new List<string>();

            foreach (var group in scriptOrSceneIds.Batch(MaxInArgumentCount))
            {
                if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", group, out var clause))
                {
                    continue;
                }

                // Each group's clause is wrapped in parentheses so the OR between groups cannot
                // bind into a clause's own AND terms.
                clauses.Add($"({clause})");
            }

            if (clauses.Count > 0)
            {
                var where = string.Join(" OR ", clauses);

                // SourceId is padded with '.0.0.0' so that missing fields parse as 0. "5" reads as
                // third field 0, while "5.12.40" still reads 40. The where clauses of all batches
                // are joined into one statement, so each highlighter yields one merged total.
                var sql = $"""
 SELECT
   HighlighterId, count(1), sum(Stop - Start) Duration
 FROM
   Limits
 WHERE
   L3Id IN (
     SELECT DISTINCT
       cast(substr(substr(substr(l2.s, instr(l2.s, '.') + 1),
                    instr(substr(l2.s, instr(l2.s, '.') + 1), '.') + 1), 0,
             instr(substr(substr(l2.s, instr(l2.s, '.') + 1),
                    instr(substr(l2.s, instr(l2.s, '.') + 1), '.') + 1), '.')) as integer) l3id
     FROM (
       SELECT
         SourceId || '.0.0.0' s,
         cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
       FROM
         L2Media
       WHERE
         MediaType IN ({(int)MediaType.SalesVHSCase},{(int)MediaType.Script},{(int)MediaType.Exhibit})
         AND ({where})
         AND SourceType = {(int)MediaType.L3}
         AND SourceId is not null
     ) l2
   )
 GROUP BY
   HighlighterId
""";

                // The reader appends each summary row to result, so the return value of
                // SelectValue is not needed.
                _ = SelectValue(txn, sql, TryGetDesignationSummary, result, token: token);
            }

            // Sorting gives callers a stable order, because GROUP BY output order is not
            // guaranteed by SQLite.
            result.Sort();
            return result.AsReadOnlyArray();
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Sends script and scene keys to the scene query and audiovisual keys, reduced to their
    /// primary keys, to the audiovisual query. It then joins the two lists with scene results
    /// first. The combined list is not re-sorted. An empty input returns before any query is built.
    /// </summary>
    public IReadOnlyArray<ISegmentSummary> SelectSegmentSummaries(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> keys,
        CancellationToken token = default)
    {
        if (keys.Count == 0)
        {
            return ReadOnlyArray<ISegmentSummary>.Empty;
        }

        try
        {
            var result = new List<ISegmentSummary>();

            var scriptOrSceneIds = keys
                .Where(k => k.IsScript() || k.IsScene())
                .ToReadOnly();

            if (scriptOrSceneIds.Count > 0)
            {
                result.AddRange(SelectSegmentSummariesByScene(
                    txn,
                    scriptOrSceneIds,
                    token));
            }

            var avIds = keys
                .Where(k => k.Is<IAudiovisualRecord>())
                .Select(k => k.PrimaryKey)
                .ToReadOnly();

            if (avIds.Count > 0)
            {
                result.AddRange(SelectSegmentSummariesByAudiovisual(
                    txn,
                    avIds,
                    token));
            }

            return result.AsReadOnlyArray();
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Turns record ids into absolute file paths. Per group, it builds one SELECT for each kind
    /// present (document, page, audiovisual segment, annotation record, transcript). The SELECTs
    /// are joined with UNION ALL, and the relative folder prefix is swapped for the case's absolute
    /// folder. Ids of any other kind are ignored.
    /// </summary>
    public IReadOnlyArray<string> SelectPaths(
        ITransaction txn,
        IReadOnlyArray<DatabaseId> ids,
        ICasePaths casePaths,
        CancellationToken token = default)
    {
        if (ids.Count == 0)
        {
            return ReadOnlyArray<string>.Empty;
        }

        try
        {
            var result = new List<string>();

            foreach (var batch in ids.Batch(MaxInArgumentCount))
            {
                var segments = new List<string>();

                var l1Media = batch
                    .Where(i => i.Is<Document>())
                    .ToReadOnly();

                var l2Media = batch
                    .Where(i => i.Is<Page>())
                    .ToReadOnly();

                var l2MediaNoSync = batch
                    .Where(i => i.Is<AudiovisualSegment>())
                    .ToReadOnly();

                var l3Media = batch
                    .Where(i => i.Is<IAnnotationRecord>())
                    .ToReadOnly();

                var transcriptMedia = batch
                    .Where(i => i.Is<Transcript>())
                    .ToReadOnly();

                // These relative folder prefixes are written into the SQL and later matched to
                // find which absolute folder replaces them. The two steps must use the same
                // values.
                var l1Folder = CaseFolder.Documents.GetDefaultRelativeFolderPath();
                var l2Folder = CaseFolder.Audiovisuals.GetDefaultRelativeFolderPath();
                var treatmentFolder = CaseFolder.Treatments.GetDefaultRelativeFolderPath();
                var transcriptFolder = CaseFolder.Transcripts.GetDefaultRelativeFolderPath();

                if (l1Media.Count > 0)
                {
                    var mediaTypeNumber = (int)MediaType.Document;
                    var idList = string.Join(",", l1Media.Select(i => i.PrimaryKey));

                    // An empty or null RelativePath gives "{documents}/x.pdf", and "a/b" gives
                    // "{documents}/a/b/x.pdf". Rows with no filename are left out.
                    segments.Add($"""
SELECT
  '{l1Folder}/' || iif (RelativePath is not null and RelativePath <> '', 
  RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l1Media 
WHERE
  MediaType = {mediaTypeNumber} 
  AND AutoId IN ({idList}) 
  AND filename is not null 
  AND filename <> ''
""");
                }

                if (l2Media.Count > 0)
                {
                    var mediaTypeNumber = (int)MediaType.Page;
                    var idList = string.Join(",", l2Media.Select(i => i.PrimaryKey));

                    // Pages also resolve under the documents folder. Filenames starting with ':'
                    // are excluded.
                    segments.Add($"""
SELECT 
  '{l1Folder}/' || iif (RelativePath is not null and RelativePath <> '', 
  RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l2Media 
WHERE
  MediaType = {mediaTypeNumber} 
  AND AutoId IN ({idList}) 
  AND filename is not null 
  AND filename<> '' 
  AND instr(Filename, ':') <> 1
""");
                }

                if (l2MediaNoSync.Count > 0)
                {
                    var mediaTypeNumber = string.Join(",", (int)MediaType.NoSync, (int)MediaType.AudiovisualSegment);
                    var idList = string.Join(",", l2MediaNoSync.Select(i => i.PrimaryKey));

                    // Audiovisual segments are stored as NoSync or AudiovisualSegment rows, and
                    // the FilenameNoSync filename is excluded.
                    segments.Add($"""
SELECT
  '{l2Folder}/' || iif (RelativePath is not null and RelativePath <> '', RelativePath || '/' || Filename, Filename) RelativePath
FROM
  l2Media 
WHERE
  MediaType IN ({mediaTypeNumber}) 
  AND AutoId IN ({idList}) 
  AND filename is not null and filename <> '{Constants.FilenameNoSync}'
""");
                }

                if (l3Media.Count > 0)
                {
                    var mediaTypeNumber = string.Join(",",
                        (int)MediaType.L3Treatment,
                        (int)MediaType.L3Clip);
                    
                    var idList = string.Join(",", l3Media.Select(i => i.PrimaryKey));

                    // Treatment and clip files live in a folder built from the parent page's L1id
                    // and AutoId, for example "{treatments}/3/17/f.mp4".
                    segments.Add($"""
SELECT
  '{treatmentFolder}/' || l2.L1id || '/' || l2.AutoId || '/' || l3.Filename RelativePath
FROM
  l3Media l3 
INNER JOIN 
  l2Media l2 ON l2.AutoId = l3.L2Id
WHERE 
  l3.MediaType IN ({mediaTypeNumber}) 
  AND l3.AutoId IN ({idList}) 
  AND l3.filename is not null 
  AND l3.filename<> ''
""");
                }

                if (transcriptMedia.Count > 0)
                {
                    var idList = string.Join(",", transcriptMedia.Select(i => i.PrimaryKey));

                    // Substr with start 0 and length minus 3 keeps all but the last four
                    // characters. So transcript "depo.txt" with L1Id 12 becomes
                    // "{transcripts}/depo (12)/depo.txt".
                    segments.Add($"""
SELECT
  '{transcriptFolder}/' || substr(filename, 0, length(filename)-3) || ' (' || L1Id || ')/' || filename RelativePath
FROM
  Transcripts where AutoId IN ({idList}) 
  AND filename is not null 
  AND filename<> ''
""");
                }

                if (segments.Count == 0)
                {
                    continue;
                }

                // UNION ALL keeps repeats, so duplicates are removed after reading.
                var sql = string.Join(" UNION ALL ", segments);
                var paths = SelectValue<string>(txn, sql, TryGetString, token: token)
                    .WhereNotNull()
                    .ToList();

                paths.Sort();
                paths.Dedupe();

                var absoluteDocuments = casePaths.GetAbsoluteFolderPath(CaseFolder.Documents);
                var absoluteAudiovisuals = casePaths.GetAbsoluteFolderPath(CaseFolder.Audiovisuals);
                var absoluteTreatments = casePaths.GetAbsoluteFolderPath(CaseFolder.Treatments);
                var absoluteTranscripts = casePaths.GetAbsoluteFolderPath(CaseFolder.Transcripts);

                for (var i = 0; i < paths.Count; i++)
                {
                    var path = paths[i];

                    // The checks run in this order and only the first matching prefix is replaced.
                    // A path that matches none is kept as read. The remainder still starts with
                    // '/', so the absolute folder is joined without adding a separator.
                    if (path.StartsWith(l1Folder))
                    {
                        paths[i] = string.Concat(absoluteDocuments.AsSpan(), path.AsSpan(l1Folder.Length));
                    }
                    else if (path.StartsWith(l2Folder))
                    {
                        paths[i] = string.Concat(absoluteAudiovisuals.AsSpan(), path.AsSpan(l2Folder.Length));
                    }
                    else if (path.StartsWith(treatmentFolder))
                    {
                        paths[i] = string.Concat(absoluteTreatments.AsSpan(), path.AsSpan(treatmentFolder.Length));
                    }
                    else if (path.StartsWith(transcriptFolder))
                    {
                        paths[i] = string.Concat(absoluteTranscripts.AsSpan(), path.AsSpan(transcriptFolder.Length));
                    }
                }

                result.AddRange(paths);
            }

            // Different groups can resolve to the same file, so the combined list is sorted and
            // deduplicated again.
            result.Sort();
            result.Dedupe();

            return result.AsReadOnlyArray();
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    public IReadOnlyArray<DatabaseId> SelectNotebookKeys(
        ITransaction txn,
        IReadOnlyArray<int> ids,
        CancellationToken token = default)
    {
        try
        {
            // The search depth starts at 4 and doubles while any key reaches it, giving depths 4,
            // 8, 16 and so on. Each pass reruns the whole query for all ids.
            var maxGen = 4;

            var result = SelectNotebookKeys(
                txn, 
                ids, 
                maxGen,
                token);

            // See if any results are equal to the max gen count.
            // If so, queries again with a bigger max gen count.

            while (result.Any(n => n.Count == maxGen))
            {
                maxGen *= 2;
                result = SelectNotebookKeys(
                    txn, 
                    ids, 
                    maxGen,
                    token);
            }

            return result;
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    /// <summary>
    /// Lists the NoSync and AudiovisualSegment pages under the given L1 AutoIds, with barcodes,
    /// path parts and the duration of their own Limits row. Only Limits rows with L3Id 0 are
    /// joined, so designation limits are excluded. A page with several such rows yields one summary
    /// per row.
    /// </summary>
    public IReadOnlyArray<ISegmentSummary> SelectSegmentSummariesByAudiovisual(
        ITransaction txn,
        IReadOnlyArray<int> avIds,
        CancellationToken token = default)
    {
        try
        {
            var result = new List<SegmentSummary>();

            foreach (var batch in avIds.Batch(MaxInArgumentCount))
            {
                var sql = $"""
SELECT
  l1.MediaType l1Type,
  l1.AutoId l1id,
  l2.AutoId l2id,
  0 l3id,
  0 l4id,
  l1.Id l1Barcode,
  l2.BarcodeId l2Barcode,
  0 l3Barcode,
  0 l4Barcode,
  lim.Stop - lim.Start duration,
  l2.RelativePath,
  l2.Filename
FROM
  L2Media l2
INNER JOIN
  L1Media l1 on l1.AutoId = l2.l1id
INNER JOIN
  Limits lim on lim.l2Id = l2.AutoId AND lim.L3Id = 0
WHERE
  L2.MediaType IN ({(int)MediaType.NoSync},{(int)MediaType.AudiovisualSegment})
  AND l1.AutoId IN ({string.Join(",", batch)})
""";

                _ = SelectValue(txn, sql, TryGetSegmentSummary, result, token: token);
            }

            result.Sort();
            return result.AsReadOnlyArray();
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }
    }

    public IReadOnlyArray<RecordSearchResult> SelectIds(
        ITransaction txn,
        IRecordSearchOptions options,
        CancellationToken token = default)
    {
        // Cancellation is checked before the replay flag can be set or any SQL is built.
        token.ThrowIfCancellationRequested();

        var result = new List<RecordSearchResult>();

        try
        {
            // The search index is used when the options do not need it or when it is current.
            var readIndex = !WouldReadSearchIndex(options) || IsSearchIndexCurrent(txn);
            // If the options need the index but it is stale, a replay is flagged unless an earlier
            // replay already failed.
            if (!readIndex && !_hasSearchReplayFailed)
            {
                IsSearchReplayDue = true;
            }

            var sql = CreateSelectIdsSql(options, useIndexHints: true, useSearchIndex: readIndex);
            if (sql == null)
            {
                // A null statement means the options produce no query, so an empty array is
                // returned.
                return ReadOnlyArray<RecordSearchResult>.Empty;
            }

            try
            {
                _ = SelectValue(txn, sql, TryGetRecordSearchResult, result, token: token);
            }
            catch (SqliteException e) when (IsSearchStructureUnusable(e))
            {
                Log.Warning(
                    $"Media search fell back to the plain statement: {e.Message}",
                    LogAspect.Search);

                // Rows already appended by the failed statement are discarded, so the fallback
                // does not duplicate them.
                result.Clear();

                // Only SqliteExceptions that IsSearchStructureUnusable accepts reach this retry.
                // It runs without index hints or the search index, and its own failures go to the
                // outer handler.
                _ = SelectValue(
                    txn,
                    CreateSelectIdsSql(options, useIndexHints: false, useSearchIndex: false)!,
                    TryGetRecordSearchResult,
                    result,
                    token: token);
            }
        }
        catch (Exception e)
        {
            HandleError(e, isRetriable: txn.IsRetryAllowed);
            throw;
        }

        return result.AsReadOnlyArray();
    }

    /// <summary>
    /// Gets a flag indicating if a search replay is due.
    /// </summary>
    public bool IsSearchReplayDue
    {
        // Backed by _isSearchReplayDue. SelectIds sets it to true when a needed search index is
        // stale.
        get => _isSearchReplayDue;
        private set => _isSearchReplayDue = value;
    }
}
