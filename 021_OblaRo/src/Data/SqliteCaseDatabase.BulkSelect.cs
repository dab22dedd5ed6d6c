/*
 * Part of the case database class that adds tables, rebuilds the search index and builds SQL text
 * for bulk record loads. CreateBulkSelectSql splits the requested DatabaseIds by level (L1 to L4).
 * For each level it adds sub-queries for the records themselves and for related records reached
 * through limits, transcripts, scene source ids, shared split-screen ids or link source ids. Each
 * sub-query sets a flag, and each flag adds the common table expression that the sub-query reads
 * from. The three id helpers add intermediate DatabaseIds between neighbouring entries, and
 * GetLimitClause turns an optional row range into SQLite paging text.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace OblaRo.Data
{
    public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
    {
        /// <summary>
        /// Passes straight through to the data context, so nothing is cached at this level.
        /// </summary>
        public IRecordSources RecordSources => DataContext.RecordSources;

        /// <summary>
        /// Only the Changes and Activity locations can be added; any other RecordSourceLocation
        /// value reaches the default branch and throws ArgumentException.
        /// </summary>
        public void AddTable(RecordSourceLocation location)
        {
            switch (location)
            {
                case RecordSourceLocation.Changes:
                    AddChangesTable();
                    break;

                case RecordSourceLocation.Activity:
                    AddActivityTable();
                    break;

                default:
                    throw new ArgumentException($"Can't add table of type '{location}'.");
            }
        }

        /// <summary>
        /// Dynamically compensate for SQLITE internal overhead when using larger page sizes.
        /// </summary>
        internal static int GetSearchIndexBlockSize(int pageSize) => CaseDatabaseSchema.GetSearchIndexBlockSize(pageSize);

        /// <summary>
        /// Opens its own connection and command for one run of the command-based overload, then
        /// disposes both.
        /// </summary>
        public void EnsureSearchIndex(bool rebuild, IExecutionStatus status)
        {
            try
            {
                using IDbConnection connection = Connect(DatabaseAccess.Unspecified);
                using IDbCommand command = connection.CreateCommand();

                // The connection and command are using declarations scoped to the try block, so
                // both are disposed before the catch block runs.
                EnsureSearchIndex(command, rebuild, status);
            }
            catch (Exception ex)
            {
                // The error goes to HandleError first; the bare throw then rethrows the same
                // exception with its original stack trace.
                HandleError(ex);
                throw;
            }
        }

        /// <summary>
        /// Builds one SELECT DISTINCT over a WITH clause whose sub-queries are joined by UNION ALL.
        /// Every CTE exposes the same column order, headed by a level tag in the column named by
        /// locationAlias ('L1', 'L2', 'L3', 'L4', 'Li' or 'Tr'), so the UNION ALL lines up. SQLite
        /// identifiers are case-insensitive, so both "FROM L1" and "FROM l1" read the l1 CTE rather
        /// than the L1Media table.
        /// </summary>
        private static string CreateBulkSelectSql(IReadOnlyList<DatabaseId> queryKeys, string locationAlias)
        {
            // The sub-queries collected here become the UNION ALL branches; the flags below decide
            // which CTEs they may reference.
            List<string> extraQueries = new();

            // Only PrimaryKey values are kept, and they are ints, so the comma-joined IN lists
            // below contain only numbers.
            IReadOnlyArray<int> l1MediaKeys = queryKeys.Where(k => k.IsL1Media()).Select(k => k.PrimaryKey).ToReadOnly();

            IReadOnlyArray<int> l2MediaKeys = queryKeys.Where(k => k.IsL2Media()).Select(k => k.PrimaryKey).ToReadOnly();

            IReadOnlyArray<int> l3MediaKeys = queryKeys.Where(k => k.IsL3Media()).Select(k => k.PrimaryKey).ToReadOnly();

            IReadOnlyArray<int> l4MediaKeys = queryKeys.Where(k => k.IsL4Media()).Select(k => k.PrimaryKey).ToReadOnly();

            // Each flag is set by every branch whose sub-query names the matching CTE. Without its
            // flag, a CTE would be left out of the WITH clause and the sub-query would hit the
            // underlying table, which has a different column layout.
            bool queryL1Media = false;
            bool queryL2Media = false;
            bool queryL3Media = false;
            bool queryL4Media = false;
            bool queryTranscripts = false;
            bool queryLimits = false;
            bool queryL2SourceIds = false;
            bool queryL3SharedL3Ids = false;
            bool queryL4SourceIds = false;

            if (l1MediaKeys.Count > 0)
            {
                // For keys 4, 9 and 12 the list becomes "4,9,12", giving "AutoID IN (4,9,12)".
                string ids = string.Join(',', l1MediaKeys);
                extraQueries.Add($"SELECT * FROM L1 WHERE AutoID IN ({ids})");
                queryL1Media = true;

                // Query L1 media annotation transcripts.
                IReadOnlyArray<int> l1AnnotationKeys = queryKeys.Where(k => k.IsMedia(MediaType.L1Annotation))
                                                                .Select(k => k.PrimaryKey)
                                                                .ToReadOnly();
                // Only L1 keys that are annotations pull their transcript rows, joined on tr.l1Id
                // and filtered again by media type in SQL.
                if (l1AnnotationKeys.Count > 0)
                {
                    string annotationIds = string.Join(',', l1AnnotationKeys);
                    extraQueries.Add($@"SELECT 
    tr.* 
FROM
    tr 
INNER JOIN 
    l1 ON l1.AutoId = tr.l1Id 
WHERE 
    l1.mediatype = {(int)MediaType.L1Annotation} 
    AND l1.AutoID IN ({annotationIds})");
                    queryTranscripts = true;
                }
            }

            // L2 keys pull their own rows and then, depending on the key, limit rows and the
            // records referenced by scenes.
            if (l2MediaKeys.Count > 0)
            {
                string ids = string.Join(',', l2MediaKeys);
                extraQueries.Add($"SELECT * from l2 where AutoID IN ({ids})");
                queryL2Media = true;

                // Query L2 media segments/clips limits.
                IReadOnlyArray<int> l2LimitKeys = queryKeys.Where(k => k.IsL2Media() && k.HasLimit())
                                                           .Select(k => k.PrimaryKey)
                                                           .ToReadOnly();
                // The two limit queries cover limits tied directly to L2 segments or clips, and
                // limits tied to annotative L3 clips or segments under the same L2 id.
                if (l2LimitKeys.Count > 0)
                {
                    string limitIds = string.Join(',', l2LimitKeys);
                    extraQueries.AddRange(new[]
                    {
                        $@"SELECT 
    lim.* 
FROM
    lim 
INNER JOIN 
    l2 on l2.AutoId = lim.L2id 
WHERE 
    l2.mediatype IN ({(int)MediaType.Segment}, {(int)MediaType.Clip}) 
    AND lim.L2Id IN ({limitIds})",
                        $@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN 
    l3 on l3.L2Id = lim.L2id 
    AND l3.AutoId = lim.l3Id 
WHERE 
    l3.mediatype IN ({(int)MediaType.AnnotativeClip}, {(int)MediaType.AnnotativeSegment}) 
    AND lim.L2Id IN ({limitIds})"
                    });
                    // The second limit query joins l3, so the L3 CTE must be emitted even when no
                    // L3 key was requested.
                    queryL2Media = true;
                    queryL3Media = true;
                    queryLimits = true;
                }

                // Query L2 scenes
                IReadOnlyArray<int> l2SceneKeys = queryKeys.Where(k => k.IsScene())
                    .Select(k => k.PrimaryKey)
                    .ToReadOnly();
                // The scene keys are matched against l2_sourceIds.AutoID, meaning the scene's own
                // L2 row. Its SourceId is then split into l1id, l2id and l3id to fetch the
                // referenced L1, L2 and L3 rows.
                if (l2SceneKeys.Count > 0)
                {
                    string sourceIds = string.Join(',', l2SceneKeys);
                    extraQueries.AddRange(new[]
                    {
                        $@"SELECT 
    l1.* 
FROM 
    l1 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l1id = l1.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sourceIds})",
                        $@"SELECT 
    l2.* 
FROM 
    l2 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l2id = l2.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sourceIds})",
                        $@"SELECT 
    l3.* 
FROM 
    l3 
INNER JOIN
    l2_sourceIds ON l2_sourceIds.l3id = l3.Autoid 
WHERE 
    l2_sourceIds.AutoID IN ({sourceIds})"
                    });
                    // The limits that follow are chosen by the scene's sourcetype: segment or clip
                    // limits by L2 id, annotative limits by L3 id, and annotative limits stored at
                    // L2 level with L3Id = 0.
                    queryL1Media = true;
                    queryL2Media = true;
                    queryL3Media = true;
                    queryL2SourceIds = true;

                    // clip and segment limits
                    extraQueries.AddRange(new []
                    {
                        $@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN 
    l2_sourceIds on l2_sourceIds.l2id = lim.L2id 
WHERE 
    l2_sourceIds.sourcetype IN ({(int)MediaType.Segment}, {(int)MediaType.Clip}) 
    AND l2_sourceIds.AutoID IN ({sourceIds})",
                        $@"SELECT 
    lim.* 
FROM 
    lim 
INNER JOIN
    l2_sourceIds on l2_SourceIds.l3id = lim.l3Id 
WHERE 
    l2_sourceIds.sourcetype IN ({(int)MediaType.AnnotativeClip}, {(int)MediaType.AnnotativeSegment}) 
    AND l2_sourceIds.AutoID IN ({sourceIds})",
                        $@"SELECT
    lim.*
FROM
    lim
INNER JOIN
    l2_sourceIds on l2_sourceIds.l2id = lim.L2id
WHERE
    lim.L3Id = 0
    AND l2_sourceIds.sourcetype IN ({(int)MediaType.AnnotativeClip}, {(int)MediaType.AnnotativeSegment})
    AND l2_sourceIds.AutoID IN ({sourceIds})"
                    });
                    queryLimits = true;
                    queryL2SourceIds = true;

                    // Annotation transcripts
                    extraQueries.Add($@"SELECT
    tr.*
FROM
    tr
INNER JOIN
    l2_sourceIds on l2_sourceIds.l1id = tr.L1Id
WHERE
    l2_sourceIds.sourcetype IN ({(int)MediaType.Clip}, {(int)MediaType.AnnotativeSegment})
    AND l2_sourceIds.AutoID IN ({sourceIds})");
                    // The transcript query joins on the L1 part of each scene's SourceId, so it
                    // adds the Tr CTE as well.
                    queryTranscripts = true;
                }
            }

            // L3 keys pull their own rows. Annotative clips and treatments also pull the records
            // named in their shared split-screen options.
            if (l3MediaKeys.Count > 0)
            {
                string ids = string.Join(',', l3MediaKeys);
                extraQueries.Add($"SELECT * FROM l3 WHERE AutoID IN ({ids})");
                queryL3Media = true;

                // Query shared-split-screen clip/treatment related records.
                IReadOnlyArray<int> l3ClipKeys = queryKeys.Where(k => k.IsMedia(MediaType.AnnotativeClip) ||
                        k.IsMedia(MediaType.Treatment))
                    .Select(k => k.PrimaryKey)
                    .ToReadOnly();
                if (l3ClipKeys.Count > 0)
                {
                    string sharedIds = string.Join(',', l3ClipKeys);
                    // All three joins go through l3_SharedL3Ids, whose AutoID is the requesting L3
                    // row. The l1id, l2id and l3id come from the first entry of SharedTreatments
                    // or SharedClips in its Options JSON.
                    extraQueries.AddRange(new []
                    {
                        $@"SELECT 
    l1.* 
FROM 
    l1 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l1id = l1.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({sharedIds})",
                        $@"SELECT 
    l2.* 
FROM 
    l2 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l2id = l2.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({sharedIds})",
                        $@"SELECT 
    l3.* 
FROM 
    l3 
INNER JOIN
    l3_SharedL3Ids ON l3_SharedL3Ids.l3id = l3.Autoid 
WHERE 
    l3_SharedL3Ids.AutoID IN ({sharedIds})" });

                    queryL1Media = true;
                    queryL2Media = true;
                    queryL3Media = true;
                    queryL3SharedL3Ids = true;
                }
            }

            // Link source ids are matched by the L4 keys themselves, so the same id list serves
            // both the direct L4 query and the three source joins.
            if (l4MediaKeys.Count > 0)
            {
                string ids = string.Join(',', l4MediaKeys);
                extraQueries.Add($"SELECT * FROM l4 WHERE AutoID IN ({ids})");
                queryL4Media = true;
                extraQueries.AddRange(new []
                    {
                        $@"SELECT 
    l1.*
FROM 
    l1 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l1id = l1.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({ids})",
                        $@"SELECT
    l2.* 
FROM 
    l2 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l2id = l2.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({ids})",
                        $@"SELECT
    l3.*
FROM 
    l3 
INNER JOIN
    l4_sourceIds ON l4_sourceIds.l3id = l3.Autoid 
WHERE 
    l4_sourceIds.AutoID IN ({ids})" });
                queryL1Media = true;
                queryL2Media = true;
                queryL3Media = true;
                queryL4SourceIds = true;
            }

            // The CTEs are added in a fixed order (media levels, then id helpers, limits and
            // transcripts). None of them references another, so the order has no effect on the
            // result.
            List<string> commonTableExpressions = new();
            if (queryL1Media)
            {
                // Columns that L1Media lacks are filled with NULL so that the row shape matches
                // every other CTE.
                commonTableExpressions.Add($@"l1 AS ( -- L1Media
SELECT
    'L1' {locationAlias}, 
    AutoId, NULL L1Id, NULL L2Id, NULL L3Id, ID, NULL barcodeId, Children, MediaType, NULL DisplayOrder, 
    Name, NULL BatesNumber, Filename, RelativePath, RegisteredFrom, NULL SourceId, NULL SourceType, 
    NULL WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM 
    L1Media
)");
            }

            // L2 rows carry their parent in l1id, while L2Id and L3Id stay NULL.
            if (queryL2Media)
            {
                commonTableExpressions.Add($@"l2 AS ( -- L2Media
SELECT
    'L2' {locationAlias}, 
    AutoId, l1id, NULL L2Id, NULL L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, BatesNumber, Filename, RelativePath, NULL RegisteredFrom, SourceId, SourceType,         
    WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM 
    L2Media
)");
            }

            // L3 rows keep L2Id and SplitScreenId, and leave l1id and RelativePath NULL.
            if (queryL3Media)
            {
                commonTableExpressions.Add($@"l3 AS ( -- L3Media
SELECT
    'L3' {locationAlias}, 
    AutoId, NULL l1id, L2Id, NULL L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, SourceId, SourceType, 
    NULL WaitSeconds, SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, NULL AdmittedOn, 
    NULL Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    L3Media
)                 ");
            }

            // L4 rows keep L3Id and Start, so the Start column is non-null only here and in the
            // limits CTE.
            if (queryL4Media)
            {
                commonTableExpressions.Add($@"l4 AS ( -- L4Media
SELECT
    'L4' {locationAlias}, 
    AutoId, NULL l1id, NULL L2Id, L3Id, NULL ID, BarcodeId, Children, MediaType, DisplayOrder, 
    Name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, SourceId, SourceType, 
    NULL WaitSeconds, NULL SplitScreenId, Flags, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn, Options, NULL AdmittedOn,  
    Start, NULL stop, NULL PGLN, NULL firstpgln, NULL lastpgln, NULL maxlinetime, NULL highlighterid, NULL xmlid, 
    NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    L4Media
)");
            }

            // Appending '.0.0.0' makes missing parts parse as 0. SQLite substr with start 0
            // returns one character fewer than the length, so the result is the text before the
            // dot. Example: "5.7" becomes "5.7.0.0.0", giving l1id 5, l2id 7 and l3id 0. Only
            // timeline, presentation and game rows with the listed source types are included.
            if (queryL2SourceIds)
            {
                // SourceId consists of dot '.' separated numbers representing each level (L2 or L3) and in hierarchical order.
                commonTableExpressions.Add($@"l2_SourceIds AS ( -- Scene source Ids
SELECT
    AutoId, sourcetype,
                 CAST (substr(SourceId || '.0.0.0', 0,
                        instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   l1id,
           CAST(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), 0,
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0,
          instr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) l3id
FROM 
    L2Media
WHERE 
    MediaType IN ({(int)MediaType.Timeline}, {(int)MediaType.Presentation}, {(int)MediaType.Game}) 
    AND SourceType IN (
        {(int)MediaType.Document}, {(int)MediaType.Treatment}, {(int)MediaType.Segment}, 
        {(int)MediaType.AnnotativeClip}, {(int)MediaType.Clip}, {(int)MediaType.AnnotativeSegment}
    ) 
    AND SourceId IS NOT NULL
)");
            }

            // The inner CTE emits two rows per qualifying L3 record, one tagged as treatment and
            // one as clip; rows whose JSON entry is missing are dropped by the outer WHERE. There
            // is no padding here: "3.8.12" yields 3 and 8, and l3id takes everything after the
            // second dot, here 12.
            if (queryL3SharedL3Ids)
            {
                // SourceId consists of dot '.' separated numbers representing each level (L2 or L3) and in hierarchical order.
                commonTableExpressions.Add($@"l3_SharedL3Ids AS ( -- Annotation split-screen Ids (clips and treatments)
WITH shared AS (
    SELECT 
    AutoId, 
    {(int)MediaType.Treatment} sharedtype,
    json_extract(Options, '$.SharedTreatments[0]') shared_id
    FROM 
    L3Media
    WHERE 
    MediaType IN ({(int)MediaType.Treatment}, {(int)MediaType.AnnotativeClip}) 
    AND Options is not NULL
    UNION ALL 
    SELECT 
    AutoId, 
    {(int)MediaType.AnnotativeClip} sharedtype,
    json_extract(Options, '$.SharedClips[0]') shared_id
    FROM 
    L3Media
    WHERE 
    MediaType IN ({(int)MediaType.Treatment}, {(int)MediaType.AnnotativeClip}) 
    AND Options is not NULL
)
SELECT
    AutoId,  sharedtype,
           cast(substr(shared_id, 0, instr(shared_id, '.')) AS INTEGER) l1id,
    cast(substr(substr(shared_id,    instr(shared_id, '.') + 1), 0,
          instr(substr(shared_id,    instr(shared_id, '.') + 1), '.')) AS INTEGER) l2id,
    cast(substr(substr(shared_id,    instr(shared_id, '.') + 1),
          instr(substr(shared_id,    instr(shared_id, '.') + 1), '.') + 1) AS INTEGER) l3id
FROM 
    shared
WHERE 
    shared_id is not NULL
)");
            }

            // Uses the same padded split as l2_SourceIds, but over L4 link rows whose source is a
            // document, treatment or annotative clip.
            if (queryL4SourceIds)
            {
                // SourceId consists of dot '.' separated numbers representing each level (L2 or L3) and in hierarchical order.
                commonTableExpressions.Add($@"l4_SourceIds AS ( -- linked media ids
SELECT 
    AutoId, sourcetype,
                 CAST (substr(SourceId || '.0.0.0', 0,
                        instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   l1id,
           CAST(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), 0,
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          l2id,
    CAST(substr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0,
          instr(substr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1),
                 instr(substr(SourceId || '.0.0.0',
                        instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) l3id
FROM 
    L4Media
WHERE 
    MediaType IN ({(int)MediaType.Link}) 
    AND SourceType IN ({(int)MediaType.Document}, {(int)MediaType.Treatment}, {(int)MediaType.AnnotativeClip}) 
    AND SourceId IS NOT NULL
)");
            }

            // Limits carry only their owner ids, range and page fields; every media column is
            // NULL.
            if (queryLimits)
            {
                commonTableExpressions.Add($@"lim AS ( -- Limits (for segments and clips)
SELECT
    'Li' {locationAlias}, 
    AutoId, NULL L1Id, l2Id, L3Id, NULL ID, NULL BarcodeId, NULL Children, NULL MediaType, NULL DisplayOrder, 
    NULL name, NULL BatesNumber, NULL Filename, NULL RelativePath, NULL RegisteredFrom, NULL SourceId, NULL sourcetype, 
    NULL waitseconds, NULL splitscreenId, flags, NULL createdby, NULL createdon, NULL modifiedby, NULL modifiedon, NULL options, NULL admittedon, 
    start, stop, NULL pgln, firstPgln, lastpgln, maxlineTime, highlighterId, xmlid, NULL Deponent, NULL DepositionDate, NULL LinesPerPage
FROM
    Limits
)");
            }

            // Transcripts keep L1Id, Filename, page bounds and the deposition fields.
            if (queryTranscripts)
            {
                commonTableExpressions.Add($@"tr AS ( -- Transcripts (for depositions)
SELECT
    'Tr' {locationAlias}, 
    AutoId, L1Id, NULL l2Id, NULL L3Id, NULL ID, NULL BarcodeId, NULL Children, NULL MediaType, NULL DisplayOrder, 
    NULL name, NULL BatesNumber, Filename, NULL RelativePath, NULL RegisteredFrom, NULL SourceId, NULL sourcetype, 
    NULL waitseconds, NULL splitscreenId, NULL flags, NULL createdby, NULL createdon, NULL modifiedby, NULL modifiedon, NULL options, NULL admittedon, 
    NULL start, NULL stop, NULL pgln, firstPgln, lastpgln, NULL  maxlineTime, NULL highlighterId, NULL xmlid, 
    Deponent, DepositionDate, LinesPerPage
FROM
    Transcripts
)");
            }

            // The WITH clause sits inside a derived table so that DISTINCT can apply to the whole
            // union. This removes rows that arrive twice, such as an L1 row requested directly and
            // also reached through a scene.
            return $@"SELECT DISTINCT * FROM (
  WITH
    {commonTableExpressions.Join(",", int.MaxValue)}
  {extraQueries.Join(Str.Nl + "UNION ALL" + Str.Nl, int.MaxValue)}
)";
        }

        /// <summary>
        /// Edits the list in place. It drops ids that are empty or have fewer than minPartCount
        /// parts, and inserts missing ancestors before each longer id. Ids with exactly
        /// minPartCount parts are kept as they are.
        /// </summary>
        private static void FillAncestorIds(List<DatabaseId> databaseIds, int minPartCount = 1)
        {
            for (int i = 0; i < databaseIds.Count; i++)
            {
                DatabaseId child = databaseIds[i];
                if (child.IsEmpty || child.Count < minPartCount)
                {
                    // Decrementing i makes the next iteration examine the element that moved into
                    // this slot.
                    databaseIds.RemoveAt(i);
                    i--;
                }
                else if (child.Count > minPartCount)
                {
                    // Get the immediate left (could be empty DatabaseId)
                    DatabaseId parent = i > 0 ? databaseIds[i - 1] : DatabaseId.Empty;

                    // When the left neighbour is the parent or a sibling, it serves as the
                    // starting point, so GetIntermediateIds only fills the gap between the two.
                    // Otherwise the walk starts from Empty.
                    bool isParent = parent.IsParentOf(child);
                    bool isSibling = parent.Parent == child.Parent;
                    if (!isParent && !isSibling)
                    {
                        // Only insert ancestor keys
                        parent = DatabaseId.Empty;
                    }
                    // Insert ancestor and filter out those less than minimum parts
                    IReadOnlyArray<DatabaseId> ancestorKeys = DatabaseId.GetIntermediateIds(parent, child);
                    if (ancestorKeys.Count > 0)
                    {
                        // The insert pushes the child to index i plus the number inserted. The
                        // loop then walks the remaining inserted ancestors and meets the child
                        // again with a new left neighbour. The ancestor placed at index i itself
                        // is not re-examined.
                        databaseIds.InsertRange(i,
                            ancestorKeys.Where(j => j.Count >= minPartCount));
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list of the kept ids with ancestors added, but also sorts and dedupes the
        /// caller's list in place first.
        /// </summary>
        private static List<DatabaseId> IncludeAncestorIds(List<DatabaseId> databaseIds, int minPartCount = 1)
        {
            // The capacity assumes about one added ancestor per id; the list grows if more are
            // added.
            List<DatabaseId> keyCollection = new(capacity: databaseIds.Count * 2);
            DatabaseId parent = DatabaseId.Empty;

            // Sorting and removing duplicates first means neighbouring entries are compared in
            // DatabaseId order, which the parent and sibling checks rely on.
            databaseIds.Sort();
            databaseIds.Dedupe();
            foreach (DatabaseId child in databaseIds)
            {
                if (child.IsEmpty || child.Count < minPartCount)
                {
                    continue;
                }

                // Ancestors are computed against the last kept id, which is updated only at the
                // end of the loop. Skipped short or empty ids never become the reference.
                if (child.Count > minPartCount)
                {
                    bool isParent = parent.IsParentOf(child);
                    bool isSibling = parent.Parent == child.Parent;
                    if (!isParent && !isSibling)
                    {
                        // Only insert ancestor keys
                        parent = DatabaseId.Empty;
                    }

                    // Ancestors shorter than minPartCount are filtered out. So with minPartCount
                    // 2, a one-part ancestor is never added even when GetIntermediateIds returns
                    // it.
                    IReadOnlyArray<DatabaseId> ancestorKeys = DatabaseId.GetIntermediateIds(parent, child);
                    if (ancestorKeys.Count > 0)
                    {
                        keyCollection.AddRange(
                            ancestorKeys.Where(j => j.Count >= minPartCount));
                    }
                }
                // The child always follows its added ancestors, so each ancestor precedes its
                // descendant in the result.
                keyCollection.Add(child);
                parent = child;
            }
            return keyCollection;
        }

        /// <summary>
        /// Appends to toFill without clearing it, and uses GetIntermediateIds between each id and
        /// the one before it with no parent or sibling check. With sorting on, earlier contents of
        /// toFill are sorted and deduped along with the new entries.
        /// </summary>
        private static void FillIntermediateIds(
            IReadOnlyList<DatabaseId> databaseIds,
            List<DatabaseId> toFill,
            int minPartCount = 1,
            bool doNotSortAndDedupe = false)
        {
            // Unlike IncludeAncestorIds, no sort happens here, so the gap is computed between
            // entries in the order the caller supplied.
            DatabaseId previous = DatabaseId.Empty;
            foreach (DatabaseId child in databaseIds)
            {
                if (child.IsEmpty || child.Count < minPartCount)
                {
                    // Skipped ids still become the previous entry, so the next id's gap is
                    // measured from them.
                    previous = child;
                    continue;
                }

                if (child.Count > minPartCount)
                {
                    // Insert ancestor-range key(s)
                    IReadOnlyArray<DatabaseId> ancestorKeys = DatabaseId.GetIntermediateIds(previous, child);
                    if (ancestorKeys.Count > 0)
                    {
                        toFill.AddRange(
                            ancestorKeys.Where(j => j.Count >= minPartCount));
                    }
                }
                toFill.Add(child);
                previous = child;
            }
            // Passing true keeps insertion order and any duplicates, such as an ancestor added for
            // two siblings.
            if (!doNotSortAndDedupe)
            {
                toFill.Sort();
                toFill.Dedupe();
            }
        }

        /// <summary>
        /// Returns an empty string, meaning no paging, when the range is null, starts below 0 or
        /// has length int.MaxValue. Otherwise it uses SQLite's "LIMIT offset,count" form. For
        /// example, Begin 20 and Length 10 give "LIMIT 20,10": skip 20 rows and return at most 10.
        /// </summary>
        private static string GetLimitClause(RangeI? resultRange)
        {
            string text = string.Empty;
            if (resultRange != null)
            {
                int begin = resultRange.Value.Begin;
                if (begin >= 0)
                {
                    int length = resultRange.Value.Length;
                    // A length of int.MaxValue marks an open-ended range, so no LIMIT is written
                    // and every row from the start is returned.
                    if (length < int.MaxValue)
                    {
                        text = $"LIMIT {begin},{length}";
                    }
                }
            }
            return text;
        }

    }
}
