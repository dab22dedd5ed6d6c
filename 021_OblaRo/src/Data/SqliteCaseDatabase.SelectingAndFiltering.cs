using System.Data;
using OblaRo.Application;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Represents a database of notebooks, attachments, scripts, scenes and their ancestors and descendants.
/// </summary>
/// <remarks>
/// The database supports a tree structure using two techniques:
/// 1) parent ID foreign keys.
/// 2) path-encoded tag tree.
///
/// The parent ID foreign keys allow references to items in another table.
/// The path-encoded tag tree is for computing descendants in a performant manner
/// given the huge number of object inserts and deletes during editing operations.
///
/// * The path-encoded tag tree was chosen over the nested set model because it
///   solves performance issues where maintaining a nested set  (left/right pointers)
///   causes a massive number of record updates (at least half of all rows in table).
/// * it solves the performance issue of querying a closure. A Closure model
///   stores parents and ancestors in a separate table rather than as a field in
///   the main database table.
/// </remarks>
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
    #region Selecting Notebooks

    private IReadOnlyArray<DatabaseId> SelectNotebookDescendantKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, int maxGenerations = 10, CancellationToken token = default)
    {
        List<DatabaseId> primaryKeysWithArgument = [];
        // Each batch keeps the IN list within MaxInArgumentCount values. The ids are integers
        // written directly into the SQL.
        foreach (IEnumerable<int> ids in primaryKeys.Batch(MaxInArgumentCount))
        {
            // at the very shallowest, we must select the matching ids and their descendant keys
            maxGenerations = Math.Max(2, maxGenerations);

            List<string> selectColumns = ["n1.AutoId n1id"];
            List<string> joinExpressions = [];

            // With maxGenerations = 3 the query selects n1id, n2id and n3id and adds two joins, n2
            // on n1 and n3 on n2.
            for (int i = 2; i <= maxGenerations; i++)
            {
                selectColumns.Add($"n{i}.AutoId n{i}id");
                // These joins follow ParentId downward, so each row is one path from n1 to a
                // descendant, and a parent with many children yields many rows. Descendants more
                // than maxGenerations - 1 levels below n1 are not reached.
                joinExpressions.Add($"LEFT OUTER JOIN Notebooks n{i} on n{i}.ParentId = n{i - 1}.AutoId");
            }

            string sqlSelect = $"""
                               SELECT
                                 {String.Join(",", selectColumns)}
                               FROM
                                 Notebooks n1
                                 {String.Join(" ", joinExpressions)}
                               WHERE
                                 n1.AutoId IN ({String.Join(",", ids)})
                               """;
            SelectNotebookDatabaseIds(txn, sqlSelect, false, primaryKeysWithArgument, token);
        }

        return IncludeAncestorIds(primaryKeysWithArgument, 1).AsReadOnlyArray();
    }

    private IReadOnlyArray<DatabaseId> SelectNotebookKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
    {
        int maxGen = 4; // autoId's query benefits from a deeper init level, other queries are faster when higher level - so we use this as a middle ground

        IReadOnlyArray<DatabaseId> data = SelectNotebookKeysHavingAttachment(txn, attachmentIds, includeAttachmentDescendants, maxGen, token);
        // A result whose Count equals maxGen filled every join level, so its chain may go on past
        // the deepest join. The whole query then reruns with twice the depth (4, 8, 16, ...). The
        // loop ends only when no result fills every level.
        while (data.Any(n => n.Count == maxGen))
        {
            maxGen *= 2;
            data = SelectNotebookKeysHavingAttachment(txn, attachmentIds, includeAttachmentDescendants, maxGen, token);
        }

        return data;
    }

    /// <summary>
    /// Table and column names come from the record source metadata and are written straight into
    /// the SQL. The method returns 0 when the parent source has no child source. Guard rejects a
    /// child source that has no parent foreign key field.
    /// </summary>
    private int UpdateChildCounts(ITransaction txn, IRecordSource parentSource)
    {
        IChildSource? childSource = DataContext.RecordSources.GetChildSource(parentSource);
        if (childSource == null)
        {
            return 0;
        }

        string parentKeyName = parentSource.FieldInfo.PrimaryKeyField.Name;
        string? foreignKeyName = childSource.FieldInfo.ParentForeignKeyField?.Name;
        Guard.IsNotNull(foreignKeyName, "cpKey");
        string parentTable = parentSource.Location;
        string childTable = childSource.Location;

        // The subquery left-joins children, so count(c.col) counts only non-null child keys. A
        // parent with no children therefore gets 0, and a stale nonzero count on it is reset. Only
        // parents whose stored Children differs from the real count are updated, and the return
        // value is the number of rows changed.
        string sqlUpdateCounts = $"""
                                 UPDATE {parentTable}
                                 SET Children = (
                                   SELECT COUNT(*)
                                   FROM {childTable} c
                                   WHERE c.{foreignKeyName} = {parentTable}.{parentKeyName}
                                 )
                                 WHERE {parentKeyName} IN (
                                   select p.{parentKeyName}
                                   from {parentTable} p
                                   left outer join {childTable} c on c.{foreignKeyName} = p.{parentKeyName}
                                   group by p.{parentKeyName}
                                   having p.Children <> count(c.{foreignKeyName})
                                 )
                                 """;
        GetDb(txn, out _, out IDbTransaction sqlxn);
        using IDbCommand command = sqlxn.CreateCommand();
        command.CommandText = sqlUpdateCounts;
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Selects notebook and notebook descendant primary keys for the given ids.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookKeys(ITransaction txn, IReadOnlyArray<int> ids,  int maxGenerations = 10, CancellationToken token = default)
    {
        List<DatabaseId> primaryKeysWithArgument = [];
        foreach (IEnumerable<int> idBatch in ids.Batch(MaxInArgumentCount))
        {
            // notebook id filter - use a complex filter join to maximize query performance.
            string notebookIdFilter = "'" + String.Join("','", idBatch) + "'";
            
            // at the very shallowest, we must select the matching ids and their descendant keys
            maxGenerations = Math.Max(2, maxGenerations);

            List<string> selectColumns = ["n1.AutoId n1id"];
            List<string> joinExpressions = [];

            for (int i = 2; i <= maxGenerations; i++)
            {
                selectColumns.Add($"n{i}.AutoId n{i}id");
                // These joins follow ParentId upward, so each row holds the requested notebook
                // followed by up to maxGenerations - 1 of its ancestors.
                joinExpressions.Add($"LEFT OUTER JOIN Notebooks n{i} on n{i}.AutoId = n{i - 1}.ParentId");
            }

            string sqlSelect = $"""
                                SELECT
                                  {String.Join(",", selectColumns)}
                                FROM
                                  Notebooks n1
                                {String.Join(" ", joinExpressions)}
                                WHERE
                                  n1.AutoID IN ({notebookIdFilter}) 
                                """;
            SelectNotebookDatabaseIds(txn, sqlSelect, true, primaryKeysWithArgument, token);
        }

        // Overlapping ancestor chains and separate batches can return the same id more than once.
        // Sorting and deduping leaves each id once, in order.
        primaryKeysWithArgument.Sort();
        primaryKeysWithArgument.Dedupe();
        return primaryKeysWithArgument.AsReadOnlyArray();
    }


    /// <summary>
    /// Matches notebooks with Flags = 1 whose Name equals an attachment id, then walks up to their
    /// ancestors. With includeAttachmentDescendants, L1 and L2 ids also match names prefixed by the
    /// id and a dot. Every exact-match and prefix query adds to the same list.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectNotebookKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, int maxGenerations = 10, CancellationToken token = default)
    {
        List<DatabaseId> notebookIdsWithArgument = [];
        List<string> any = [];
        List<string> like = [];

        // at the very shallowest, we must select the matching ids and their descendant keys
        maxGenerations = Math.Max(2, maxGenerations);

        List<string> select = ["n1.AutoId n1id"];
        List<string> join = [];

        for (int i = 2; i <= maxGenerations; i++)
        {
            select.Add($"n{i}.AutoId n{i}id");
            join.Add($"LEFT OUTER JOIN Notebooks n{i} on n{i}.AutoId = n{i - 1}.ParentId");
        }

        // assume we will need primary key filters (but could be attachment filters if includeAttachmentDescendants)
        // write the any filter to walk back the primary key inner join
        foreach (IEnumerable<DatabaseId> batch in attachmentIds.Batch(MaxInArgumentCount))
        {
            any.Add("'" + String.Join("','", batch) + "'");
        }

        if (includeAttachmentDescendants)
        {
            // selecting descendants of the requested attachments - this filter will be `like`. For instance when the user wants to export to a bigger case and include the entire source tree of all transcripts -
            // as opposed to just querying attachments exactly with the provided identifiers (transcript L1/L2 media and L4/L3 media)
            foreach (IEnumerable<DatabaseId> batch in attachmentIds.Batch(MaxIndexableLikeCount))
            {
                List<string> likeThisBatch = [];
                foreach (DatabaseId id in batch)
                {
                    if (id.IsL1Media() || id.IsL2Media())
                    {
                        // The trailing ".%" means only names that begin with the id followed by a
                        // dot match. An id of 12 matches "12.x" but never "123.x".
                        likeThisBatch.Add($"n1.Name LIKE '{id}.%'");
                    }
                }

                if (likeThisBatch.Count > 0)
                {
                    like.Add(Or(likeThisBatch));
                }
            }
        }

        foreach (string filter in any)
        {
            string sqlSelect = $"""
                               SELECT
                                 {String.Join(",", select)}
                               FROM
                                 Notebooks n1
                               {String.Join(" ", join)}
                               WHERE
                                 n1.Flags = 1 and n1.Name IN ({filter})
                               """;
            SelectNotebookDatabaseIds(txn, sqlSelect, true, notebookIdsWithArgument, token);
        }

        // now do like filters
        foreach (string filter in like)
        {
            string sqlSelect = $"""
                                  SELECT
                                    {String.Join(",", select)}
                                  FROM
                                    Notebooks n1
                                  {String.Join(" ", join)}
                                  WHERE
                                    n1.Flags = 1 and ({filter})
                                """;
            SelectNotebookDatabaseIds(txn, sqlSelect, true, notebookIdsWithArgument, token);
        }

        notebookIdsWithArgument.Sort();
        notebookIdsWithArgument.Dedupe();
        return notebookIdsWithArgument.AsReadOnlyArray();
    }

    #endregion

    #region Selecting Media

    /// <summary>
    /// Selects l1media and l2media and l3media and l4media IDs for the given ids.
    /// </summary>
    private IReadOnlyArray<DatabaseId> SelectMediaKeysHavingAttachment(ITransaction txn, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
    {
        if (!includeAttachmentDescendants)
        {
            // Without descendants, only L2 and L3 ids can match. With descendants, L1 ids stay so
            // they can drive the prefix filters below, but the exact filter still drops them.
            attachmentIds = attachmentIds.Where(a => a.IsL2Media() || a.IsL3Media()).ToReadOnly();
        }

        List<DatabaseId> mediaIdsWithArgument = [];

        // assume we will need L2 primary key filters (but could be attachment filters if includeAttachmentDescendants)
        List<string> whereL2OrderL3 = [];
        List<string> whereL4OrderL4 = [];

        List<string> whereL2OrderL3SourceIdMatchesAny = [];
        List<string> whereL4OrderL4SourceIdMatchesAny = [];

        foreach (IEnumerable<DatabaseId> batch in attachmentIds.Batch(MaxInArgumentCount))
        {
            IReadOnlyArray<string> idBatch = batch.Where(a => a.IsL2Media() || a.IsL3Media()).Select(i => i.ToString()).ToReadOnly();

            string l2Filter = FilterTextMatchesAny("l2.SourceId", idBatch);
            string l4Filter = FilterTextMatchesAny("l4.SourceId", idBatch);

            // whereL2OrderL3 - also includes attachments farther up the chain from the L1 level
            if (!String.IsNullOrWhiteSpace(l2Filter))
            {
                whereL2OrderL3SourceIdMatchesAny.Add(l2Filter);
                whereL4OrderL4SourceIdMatchesAny.Add(l4Filter);
            }
        }

        if (includeAttachmentDescendants)
        {
            // selecting descendants of the requested attachments - this filter will be `like`. For instance when the user wants to export to a bigger case and include the entire source tree of all transcripts -
            // as opposed to just querying attachments exactly with the provided identifiers (transcript L1/L2 media and L4/L3 media)

            List<string> whereL2OrderL3Likes = [];
            List<string> whereL4OrderL4Likes = [];

            // batch because InQuerying requires all fields match, but because batch is only for L1 and L2 media selection - the mixed type will not fail to query.
            // L1 queries L4 and L2 queries (and the rest are who cares and not relevant to performance of this) - batch to reduce N large queries into 10
            foreach (IEnumerable<DatabaseId> batch in attachmentIds.Batch(MaxIndexableLikeCount))
            {
                // The per-batch lists are reused. Or has already turned the previous batch into a
                // string, so clearing them does not change what was added.
                whereL2OrderL3Likes.Clear();
                whereL4OrderL4Likes.Clear();

                foreach (DatabaseId id in batch)
                {
                    if (id.IsL1Media() || id.IsL2Media())
                    {
                        whereL2OrderL3Likes.Add($"l2.SourceId LIKE '{id}.%'");
                        whereL4OrderL4Likes.Add($"l4.SourceId LIKE '{id}.%'");
                    }
                }

                // now we have l2media and l4media seleciton for this batch - move onto the next
                if (whereL2OrderL3Likes.Count > 0)
                {
                    whereL2OrderL3.Add(Or(whereL2OrderL3Likes));
                    whereL4OrderL4.Add(Or(whereL4OrderL4Likes));
                }
            }
        }

        Guard.IsTrue(whereL2OrderL3SourceIdMatchesAny.Count == whereL4OrderL4SourceIdMatchesAny.Count, "countsAreEqual");

        // do not select exact match l2media then l4media because there are way too many l2medias for this to be performant.
        // ex. ~20000 l2medias x ~100000 l4medias - HORRIBLE performance (multi-minute load) and will probably lock up the database connection as well!
        int filterCounts = whereL4OrderL4SourceIdMatchesAny.Count;
        for (int i = 0; i < filterCounts; i++)
        {
            // The first half returns L2 rows, with zero L3 and L4 ids, whose SourceId matches. The
            // second returns full L1 to L4 chains for matching L4 rows. UNION ALL keeps
            // duplicates, which the sort and dedupe at the end remove.
            string sqlSelect = $$"""
                               SELECT
                                 l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, 0 l3id, 0 l4id
                               FROM
                                 l2media l2
                               INNER JOIN
                                 l1media l1 on l2.L1Id = l1.AutoId
                               WHERE
                                 {{whereL2OrderL3SourceIdMatchesAny[i]}}
                               UNION ALL 
                               SELECT
                                 l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, l3.AutoId l3id, l4.AutoId l4id
                               FROM
                                 l4media l4
                               INNER JOIN
                                 l3media l3 on l4.l3id = l3.AutoId
                               INNER JOIN
                                 l2media l2 on l3.l2id = l2.AutoId
                               INNER JOIN
                                 l1media l1 on l2.l1id = l1.AutoId
                               WHERE
                                 {{whereL4OrderL4SourceIdMatchesAny[i]}}
                               """;
            SelectValue(txn, sqlSelect, TryGetMediaDatabaseId, mediaIdsWithArgument, token);
        }

        Guard.IsTrue(whereL2OrderL3.Count == whereL4OrderL4.Count, "countsAreEqual");

        filterCounts = whereL4OrderL4.Count;
        for (int i = 0; i < filterCounts; i++)
        {
            string sqlSelect = $$"""
                               SELECT
                                 l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, 0 l3id, 0 l4id
                               FROM
                                 l2media l2
                               INNER JOIN
                                 l1media l1 on l2.L1Id = l1.AutoId
                               WHERE
                                 {{whereL2OrderL3[i]}}
                               UNION ALL 
                               SELECT
                                 l1.MediaType l1type, l1.AutoId l1id, l2.AutoId l2id, l3.AutoId l3id, l4.AutoId l4id
                               FROM
                                 l4media l4
                               INNER JOIN
                                 l3media l3 on l4.l3id = l3.AutoId
                               INNER JOIN
                                 l2media l2 on l3.l2id = l2.AutoId
                               INNER JOIN
                                 l1media l1 on l2.l1id = l1.AutoId
                               WHERE
                                 {{whereL4OrderL4[i]}}
                               """;
            SelectValue(txn, sqlSelect, TryGetMediaDatabaseId, mediaIdsWithArgument, token);
        }

        mediaIdsWithArgument.Sort();
        mediaIdsWithArgument.Dedupe();
        return mediaIdsWithArgument.AsReadOnlyArray();
    }

    /// <summary>
    /// Ids that are neither scripts nor scenes are ignored. With neither kind present, the method
    /// returns false and sets where to empty.
    /// </summary>
    private bool TryGetWhereClauseForScriptOrScene(string scriptKeyFieldName, string sceneKeyFieldName, IEnumerable<DatabaseId> keys, out string where)
    {
        IReadOnlyArray<int> scriptKeys = keys.Where(i => i.IsScript()).Select(i => i.PrimaryKey).ToReadOnly();
        IReadOnlyArray<int> sceneKeys = keys.Where(i => i.IsScene()).Select(i => i.PrimaryKey).ToReadOnly();
        if (scriptKeys.IsEmpty && sceneKeys.IsEmpty)
        {
            where = String.Empty;
            return false;
        }

        string? clause = null;
        if (scriptKeys.Count > 0)
        {
            clause = GetWhereClauseForIntegerInAny(scriptKeyFieldName, scriptKeys);
        }

        if (sceneKeys.Count > 0)
        {
            if (clause != null)
            {
                // The two IN clauses are joined by OR without outer parentheses. Since AND binds
                // tighter than OR, the result must be wrapped before it is ANDed into a larger
                // condition.
                clause += " OR";
            }

            clause += GetWhereClauseForIntegerInAny(sceneKeyFieldName, sceneKeys);
        }

        where = clause!; // because we verify via scriptKeys and SceneKeys.Type check above that at least 1 item is present
        return true;
    }

    #endregion

    #region Filter a notebook

    private string GetFilterWithSelectForL1(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false, bool? hasSynchedTranscript = null)
    {
        List<string> or = [];
        if (mediaIdSearch.HasValue)
        {
            if (mediaIdSearch.Value.Level == 1)
            {
                or.Add(GetTextFilter("ID", mediaIdSearch.Value.Id, matchLevel));
            }
        }

        if (nameSearch != null)
        {
            // Comparing greater than '' excludes NULL and empty names before the text filter runs.
            or.Add($"Name COLLATE NOCASE>'' AND {GetTextFilter("Name", nameSearch, matchLevel)}");
        }

        List<string> and = [];
        if (or.Count > 0)
        {
            and.Add($"({or.Join(" OR ")})");
        }

        // Ghost media are always excluded, so the "and" list is never empty and the Guard below
        // always holds.
        and.Add($"Flags<>{(int)MediaFlags.Ghost}");
        if (includeAdmittedOnly)
        {
            and.Add($"AdmittedOn IS NOT NULL");
        }

        // only appears in the nosync notebook
        if (hasSynchedTranscript == true)
        {
            and.Add($"Filename<>'{Constants.FilenameNoSync}'");
        }
        else if (hasSynchedTranscript == false)
        {
            and.Add($"Filename='{Constants.FilenameNoSync}'");
        }

        Guard.IsTrue(and.Count > 0, "hasAnds");
        string andAll = $"AND {and.Join(" AND ")}";
        string limitClause = GetLimitClause(resultRange);

        // The L2, L3 and L4 ids are selected as 0 so the rows have the same columns as the L2 and
        // L3 queries.
        return
            $"""
             SELECT 
               mediaType media_mediaType,
               AutoId    media_L1Id,
               0         media_l2Id,
               0         media_l3Id,
               0         media_l4id
             FROM 
               l1media
             WHERE
               MediaType={(int)mediaType}
               {andAll}
             {limitClause}
             """;
    }

    private string GetFilterWithSelectForL2(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, string? batesSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false, bool useIndexHints = true, bool useSearchIndex = true)
    {
        string innerJoin = String.Empty;

        // Each name or Bates search becomes its own UNION branch with its own index hint and
        // search column, so every branch can use the index for its column.
        List<(string BranchWhere, string? IndexName, string? SearchColumn, string? SearchText)> branches = [];

        string needleSearchWhere = String.Empty; // set only by mediaIdSearch at L2 level on L1ID and BarcodeId
        if (mediaIdSearch.HasValue)
        {
            // A partial match on a level-1 id becomes a separate select that joins L1. An exact
            // level-2 id becomes a branch matching the L1 id and the L2 barcode.
            if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
            {
                if (mediaIdSearch.Value.Level == 1)
                {
                    needleSearchWhere = GetTextFilter("l1.Id", mediaIdSearch.Value.Id, matchLevel);
                }
            }

            if (mediaIdSearch.Value.Level == 2)
            {
                branches.Add(($"{FilterTextMatches("l1.Id", mediaIdSearch.Value.Id)} AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId}", null, null, null));
            }

            innerJoin = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
        }

        if (nameSearch != null)
        {
            branches.Add((GetL2TextFilter("l2.Name", nameSearch, matchLevel), "idx_L2Media_MediaType_Name", "Name", nameSearch));
        }

        if (batesSearch != null)
        {
            branches.Add((GetL2TextFilter("l2.BatesNumber", batesSearch, matchLevel), "idx_L2Media_MediaType_BatesNumber", "BatesNumber", batesSearch));
        }

        // when admitted get must inner join l1media in either case
        string admittedKeyWhere = String.Empty;
        if (includeAdmittedOnly)
        {
            // This join is set here too, so it is present for the admitted filter even when no
            // media id is searched.
            innerJoin = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
            admittedKeyWhere = AdmittedL2OrL1Where;
        }

        string limitClause = GetLimitClause(resultRange);

        List<string> selectStatements = [];

        // Specific media ID searches should query l2media directly without a branch list
        if (needleSearchWhere != String.Empty)
        {
            string admittedAndClause = includeAdmittedOnly ? $"AND {admittedKeyWhere}" : String.Empty;
            selectStatements.Add(
                $"""
                 SELECT
                   l2.mediaType media_mediaType,
                   l2.L1Id media_L1Id,
                   l2.AutoId media_l2Id,
                   0 media_l3Id,
                   0 media_l4id
                 FROM
                   l2media l2
                 INNER JOIN
                   l1media l1 ON l1.autoId = l2.l1id
                 WHERE
                   l2.MediaType = {(int)mediaType}
                   AND ({needleSearchWhere})
                   {admittedAndClause}
                 """);
        }

        // Replace unique branches with legacy placeholder if empty and no id select was added
        IEnumerable<(string, string?, string?, string?)> effectiveBranches = branches.Count > 0 || needleSearchWhere != String.Empty
            ? branches
            : [(String.Empty, null, null, null)];

        foreach ((string branchWhere, string? indexName, string? searchColumn, string? searchText) in effectiveBranches)
        {
            List<string> branchConditions = [];

            if (includeAdmittedOnly)
            {
                branchConditions.Add(admittedKeyWhere);
            }

            // The search-index path is used only for Contains searches on a name or Bates column
            // whose text passes CanUseSearchIndex. Every other branch reads l2media directly.
            if (useSearchIndex && matchLevel == RecordSearchQueryMatchLevel.Contains &&
                searchColumn != null && CanUseSearchIndex(searchText))
            {
                // The search-index condition goes first, and any admitted filter follows it.
                branchConditions.Insert(0, FilterTextContains($"s.{searchColumn}", searchText));
                // CROSS JOIN keeps the SQLite planner from reordering the tables, so the search
                // table is scanned first and each hit is looked up in l2media by rowid.
                selectStatements.Add(
                    $"""
                     SELECT
                       l2.mediaType media_mediaType,
                       l2.L1Id      media_L1Id,
                       l2.AutoId    media_l2Id,
                       0         media_l3Id,
                       0         media_l4id
                     FROM
                       {SearchIndexTable} s
                     CROSS JOIN l2media l2 ON l2.AutoId = s.rowid
                     {innerJoin}
                     WHERE
                       l2.MediaType={(int)mediaType}
                       AND {branchConditions.Join(" AND ")}
                     """);
            }
            else
            {
                // INDEXED BY makes SQLite fail the whole statement if the named index does not
                // exist, so these index names must match the schema. Passing useIndexHints = false
                // drops the hint.
                string hint = useIndexHints && indexName != null ? $"INDEXED BY {indexName}" : String.Empty;
                if (branchWhere.Length > 0)
                {
                    branchConditions.Insert(0, $"({branchWhere})");
                }

                string andAll = branchConditions.Count > 0 ? $"AND {branchConditions.Join(" AND ")}" : String.Empty;
                selectStatements.Add(
                    $"""
                     SELECT 
                       l2.mediaType media_mediaType,
                       l2.L1Id      media_L1Id,
                       l2.AutoId    media_l2Id,
                       0         media_l3Id,
                       0         media_l4id
                     FROM 
                       l2media l2 {hint}
                     {innerJoin}
                     WHERE
                       l2.MediaType={(int)mediaType}
                       {andAll}
                     """);
            }
        }

        // When there are multiple UNION branches with a LIMIT (which appear in sqlite
        // as an OFFSET AND LIMIT clause), each branch needs the LIMIT separately to
        // prevent scanning the entire table for the union operation.  Just pushing the 
        // limit in as it would normally appear at the end of the UNION'd selection would
        // cause a very large scan for each segment of the UNION to build, then select the offset
        // which is extremely costly.
        if (selectStatements.Count > 1 && limitClause.Length > 0)
        {
            // Each UNION branch is capped at Begin + Length rows so the outer OFFSET/LIMIT still
            // has enough rows to work with. For example, Begin 200 and Length 50 give LIMIT 250
            // per branch, and the outer clause then skips 200 and keeps 50. The long cast keeps
            // the sum from overflowing int. The non-null assertion on resultRange depends on a
            // nonempty limit clause meaning a range was given.
            long branchLimit = (long)resultRange!.Value.Begin + resultRange.Value.Length;
            selectStatements = selectStatements
                .Select(select => $"SELECT * FROM ({select}{Str.Nl}LIMIT {branchLimit})")
                .ToList();
        }

        // UNION, not UNION ALL, removes rows that several branches return, so an L2 row matching
        // both name and Bates number appears once before the outer limit applies.
        return $"{String.Join(Str.Nl + "UNION" + Str.Nl, selectStatements)}\r\n{limitClause}";
    }

    /// <summary>
    /// Text must be at least 3 characters and contain neither LIKE wildcard. "abc" passes; "ab" and
    /// "a_c" do not.
    /// </summary>
    private static bool CanUseSearchIndex(string? text)
    {
        return text != null && text.Length >= 3 && !text.Contains('%') && !text.Contains('_');
    }

    /// <summary>
    /// An exact level-3 id is matched on the L1 id and both barcodes. Level-1 and level-2 ids are
    /// matched only when matchLevel is Contains or looser. L2 is always joined, and L1 only when
    /// the filters need it.
    /// </summary>
    private string GetFilterWithSelectForL3(MediaType mediaType, RangeI? resultRange = null, MediaId? mediaIdSearch = null, string? nameSearch = null, RecordSearchQueryMatchLevel matchLevel = RecordSearchQueryMatchLevel.Exact, bool includeAdmittedOnly = false)
    {
        string innerJoin = String.Empty;

        List<string> or = [];

        if (mediaIdSearch.HasValue)
        {
            if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
            {
                if (mediaIdSearch.Value.Level == 1)
                {
                    or.Add(GetTextFilter("l1.Id", mediaIdSearch.Value.Id, matchLevel));
                }

                if (mediaIdSearch.Value.Level == 2)
                {
                    or.Add($"{FilterTextMatches("l1.Id", mediaIdSearch.Value.Id)} AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId}");
                }
            }

            if (mediaIdSearch.Value.Level == 3)
            {
                or.Add($"{FilterTextMatches("l1.Id", mediaIdSearch.Value.Id)} AND l2.BarcodeId={mediaIdSearch.Value.L2BarcodeId} AND l3.BarcodeId={mediaIdSearch.Value.L3BarcodeId}");
            }

            innerJoin = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
        }

        if (nameSearch != null)
        {
            // Comparing greater than '' excludes NULL and empty L3 names before the text filter
            // runs.
            or.Add($"l3.Name COLLATE NOCASE>'' AND {GetTextFilter("l3.Name", nameSearch, matchLevel)}");
        }


        List<string> and = [];
        if (or.Count > 0)
        {
            and.Add($"({or.Join(" OR ")})");
        }

        if (includeAdmittedOnly)
        {
            innerJoin = "INNER JOIN l1media l1 ON l1.autoId = l2.l1id";
            and.Add(AdmittedL2OrL1Where);
        }

        string andAll = and.Count > 0 ? $"AND {and.Join(" AND ")}" : String.Empty;
        string limitClause = GetLimitClause(resultRange);


        return
            $"""
             SELECT
               l3.mediaType media_mediaType,
               l2.L1Id      media_L1Id,
               l3.L2Id      media_l2Id,
               l3.AutoId    media_l3Id,
               0            media_l4id
             FROM
               l3media l3
             INNER JOIN L2media l2
               ON l2.AutoId = l3.L2Id
             {innerJoin}
             WHERE
               l3.MediaType={(int)mediaType}
               {andAll}
             {limitClause}
             """;
    }

    #endregion
}
