/*
 * Builds and runs the SQLite pieces the case database uses to read, link and delete records: it
 * maps rows onto records, loads notebooks and scenes with their attachments, deletes rows in
 * batches by AutoId and assembles SQL fragments for text filters and for unions over media, scenes
 * and links. The With-select helpers turn l2media and l4media rows into media keys parsed from a
 * dotted SourceId. The union-select helpers line those keys up with scene and link keys plus a
 * sort_relevance column, so the branches can be combined. After a set of records is read,
 * AssignAssociatedRecords wires them together in memory, first limits, transcripts and parents,
 * then attachments and shared annotations.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
namespace OblaRo.Data;
/// <summary>
/// Represents a SQLite database of Rev cases
/// </summary>
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
    /// <summary>
    /// Gets the database IDs for the specified notebook
    /// </summary>
    /// <param name="txn">Transaction object</param>
    /// <param name="sql">The SQL to execute</param>
    /// <param name="ascGenerations">Whether to fetch IDs for the requested notebook (if false), or its ascending generations (if true)</param>
    /// <param name="results">List of <see cref="DatabaseId"/> objects to which to add read ids</param>
    /// <param name="token">Token to cancel query if required</param>
    protected void SelectNotebookDatabaseIds(ITransaction txn, string sql, bool ascGenerations, List<DatabaseId> results, 
        CancellationToken token = default)
    {
        // Only the row reader differs between the two branches; both readers add what they parse
        // to the same results list.
        if (ascGenerations)
            SelectValue(txn, sql, TryGetNotebookAscDatabaseId, results, token);
        else
            SelectValue(txn, sql, TryGetNotebookDatabaseId, results, token);
    }

    /// <summary>
    /// Copies the current row of source into record through a DataRecordAdapter that the caller
    /// keeps between calls. The adapter is rebuilt only when its Source, its Fields instance or its
    /// field-name prefix differs from this call, so repeated calls with matching values reuse it.
    /// Returns false for a null record, or when building or copying throws ArgumentException; the
    /// adapter may already have been replaced by then.
    /// </summary>
    bool FillRecord(IRecord? record, IDataRecord source, string fieldNamePrefix, ref DataRecordAdapter? adapter)
    {
        if (record is null) return false;
        try
        {
            var fields = record.DataFields;
            // Fields are compared by reference, so a record that hands back a new DataFields
            // object also forces a new adapter.
            if (!ReferenceEquals(adapter?.Source, record) ||
                !ReferenceEquals(adapter?.Fields, fields) ||
                adapter?.SourceFieldNamePrefix != fieldNamePrefix)
            {
                adapter = new(source, fields, DataContext.DataSerializer, fieldNamePrefix);
            }                
            adapter.CopyTo(record);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    #region Records with attachments

    /// <summary>
    /// The child notebooks of <paramref name="parent"/> (the root notebooks when null), in display
    /// order, each with its attachment.
    /// </summary>
    public IReadOnlyArray<Notebook> SelectNotebooksWithAttachments(ITransaction txn, Notebook? parent = default, CancellationToken token = default)
    {
        // A null parent becomes parent key 0, which selects the root notebooks.
        var source = DataContext.RecordSources.Notebooks;
        var range = new RecordRange(new ParentKeyFilter(source, parent?.AutoId ?? 0), RecordOrder.ByDisplayOrder());
        // Rows from the source that are not Notebook instances are dropped by OfType before
        // attachments are assigned.
        var notebooks = Select(txn, source, range, token).OfType<Notebook>().ToReadOnly();
        AssignAttachments(txn, notebooks, token);
        return notebooks;
    }

    /// <summary>
    /// The scenes of <paramref name="parent"/>, in display order, each with its attachment.
    /// </summary>
    public IReadOnlyArray<ISceneRecord> SelectScenesWithAttachments(ITransaction txn, IScriptRecord parent, CancellationToken token = default)
    {
        // The record sources supply both the table that holds the children of this parent and the
        // filter that restricts it to this parent.
        var source = DataContext.RecordSources.GetChildSource(parent, out var filter);
        var scenes = Select(txn, source, new RecordRange(filter, RecordOrder.ByDisplayOrder()), token).OfType<ISceneRecord>().ToReadOnly();
        AssignAttachments(txn, scenes, token);
        return scenes;
    }

    /// <summary>
    /// Reads the attachments of the records and assigns each to its record.
    /// </summary>
    void AssignAttachments(ITransaction txn, IReadOnlyArray<IRecordWithAttachment> records, CancellationToken token)
    {
        // Empty ids are skipped and duplicates removed, so records that share one attachment cause
        // a single lookup; if no record has an attachment, the database is not queried.
        var ids = records.Select(r => r.AttachmentDatabaseId).Where(i => !i.IsEmpty).Distinct().ToReadOnly();
        if (ids.Count == 0) return;

        // Results that are not IMediaRecord are ignored, so a record whose id matches nothing
        // keeps its current Attachment.
        var attachments = Select(txn, ids, token).OfType<IMediaRecord>().ToReadOnly();
        foreach (var record in records)
        {
            // This is a linear search per record, so the cost grows with records times
            // attachments.
            var attachment = attachments.FirstOrDefault(a => a.DatabaseId == record.AttachmentDatabaseId);
            if (attachment is not null)
                record.Attachment = attachment;
        }
    }

    #endregion

    #region Delete Records
    
    /// <summary>
    /// Issues one DELETE per batch of MaxInArgumentCount keys against the table named by location.
    /// The keys are written into the IN list as integer literals. An empty key list runs no
    /// statement.
    /// </summary>
    void DeleteByPrimaryKey(IReadOnlyArray<int> keys, RecordSourceLocation location, IDbCommand cmd)
    {
        if (keys.Count == 0) return;
        foreach (var batch in keys.Batch(MaxInArgumentCount))
        {
            cmd.CommandText = $"DELETE FROM {location} WHERE AutoId IN ({string.Join(",", batch)})";
            cmd.ExecuteNonQuery();
        }
    }

    #endregion
    
    #region GetFilterText and helpers
    
    /// <summary>
    /// Adds a guard to the plain text filter for Contains searches and for empty values. For
    /// example, field Name with value "" and BeginsWith gives "Name COLLATE NOCASE&gt;'' AND "
    /// followed by the BeginsWith filter, which excludes rows where Name is NULL or empty.
    /// </summary>
    string GetL2TextFilter(string fieldName, string value, RecordSearchQueryMatchLevel matchLevel) 
    {
        var sql = GetTextFilter(fieldName, value, matchLevel);
         // Ensures that we can test for Contains with null-or-empty
        if (matchLevel != RecordSearchQueryMatchLevel.Contains && value.Length != 0)
            return sql;
        return fieldName + " COLLATE NOCASE>'' AND " + sql;
    }

    /// <summary>
    /// Maps the match level to the matching Expr builder; any level other than Exact, BeginsWith or
    /// Contains throws ArgumentOutOfRangeException.
    /// </summary>
    string GetTextFilter(string fieldName, string value, RecordSearchQueryMatchLevel matchLevel)
    {
        return matchLevel switch
        {
            RecordSearchQueryMatchLevel.Exact => Expr.FilterTextMatches(fieldName, value),
            RecordSearchQueryMatchLevel.BeginsWith => Expr.FilterTextBeginsWith(fieldName, value),
            RecordSearchQueryMatchLevel.Contains => Expr.FilterTextContains(fieldName, value),
            _ => throw new ArgumentOutOfRangeException(nameof(matchLevel))
        };
    }
    
    
    /// <summary>
    /// Union branch for media rows that match directly: the scene and link key columns are NULL
    /// because no scene or link led to the match, and sortRelevance is emitted as a constant so the
    /// caller can rank branches.
    /// </summary>
    static string GetFilterUnionSelectForMedia(string mediaTableAlias, int sortRelevance)
    {
        // THIS SELECT FETCHES ALL COLUMNS. Add new media columns to both.
        return
            $"SELECT\r\n" +
            $"  {mediaTableAlias}.*,\r\n" +
            $"  NULL scene_mediaType, NULL scene_l1id, NULL scene_l2id, NULL scene_l3id, NULL scene_l4id,\r\n" +
            $"  NULL link_mediaType,  NULL link_l1id,  NULL link_l2id,  NULL link_l3id,  NULL link_l4id,\r\n" +
            $"  {sortRelevance} sort_relevance\r\n" +
            $"FROM\r\n" +
            $"  {mediaTableAlias}";
    }

    /// <summary>
    /// Union branch for scenes that carry a matching media item. The scene alias rows are joined to
    /// the media alias on all five media key parts, and the link key columns are NULL.
    /// </summary>
    static string GetFilterUnionSelectForScenes(string scenesTableAlias, string mediaTableAlias, int sortRelevance)
    {
        // THIS SELECT FETCHES ALL *MEDIA* COLUMNS. Add new media columns.
        return
            $"SELECT \r\n" +
            $"  {scenesTableAlias}.*,\r\n" +
            $"  NULL link_mediaType, NULL link_l1id, NULL link_l2id, NULL link_l3id, NULL link_l4id,\r\n" +
            $"  {sortRelevance} sort_relevance\r\n" +
            $"FROM \r\n" +
            $"  {mediaTableAlias}\r\n" +
            $"INNER JOIN\r\n" +
            $"  {scenesTableAlias} \r\n" +
            $"  ON {mediaTableAlias}.media_mediaType = {scenesTableAlias}.media_mediaType \r\n" +
            $"    AND {mediaTableAlias}.media_l1Id = {scenesTableAlias}.media_l1id \r\n" +
            $"    AND {mediaTableAlias}.media_l2Id = {scenesTableAlias}.media_l2id \r\n" +
            $"    AND {mediaTableAlias}.media_l3Id = {scenesTableAlias}.media_l3id \r\n" +
            $"    AND {mediaTableAlias}.media_l4Id = {scenesTableAlias}.media_l4id";
    }

    /// <summary>
    /// Union branch for links whose attachment matches. Each branch of the union must list the same
    /// columns in the same order: five media key columns, five scene key columns, five link key
    /// columns, then sort_relevance.
    /// </summary>
    static string GetFilterUnionSelectForLinks(string linksTableAlias, string scenesTableAlias, string mediaTableAlias,
        int sortRelevance)
    {
        // The second join finds the scene holding the link: a Scene-type row whose media_l1id,
        // media_l2id and media_l3id equal the link's level 1 to 3 ids and whose media_l4id is 0.
        return 
            $"SELECT \r\n" +
            $"    {linksTableAlias}.media_mediaType,  {linksTableAlias}.media_l1id,  {linksTableAlias}.media_l2id,  {linksTableAlias}.media_l3id,  {linksTableAlias}.media_l4id,\r\n" +
            $"    {scenesTableAlias}.scene_mediaType, {scenesTableAlias}.scene_l1id, {scenesTableAlias}.scene_l2id, {scenesTableAlias}.scene_l3id, {scenesTableAlias}.scene_l4id,\r\n" +
            $"    {linksTableAlias}.link_mediaType,   {linksTableAlias}.link_l1id,   {linksTableAlias}.link_l2id,   {linksTableAlias}.link_l3id,   {linksTableAlias}.link_l4id,\r\n" +
            $"    {sortRelevance} sort_relevance\r\n" +
            $"  FROM\r\n" +
            $"    {mediaTableAlias}\r\n" +
            $"  INNER JOIN\r\n" +
            $"    {linksTableAlias}\r\n" +
            $"    ON {mediaTableAlias}.media_mediaType = {linksTableAlias}.media_mediaType \r\n" +
            $"      AND {mediaTableAlias}.media_l1Id = {linksTableAlias}.media_l1id \r\n" +
            $"      AND {mediaTableAlias}.media_l2Id = {linksTableAlias}.media_l2id \r\n" +
            $"      AND {mediaTableAlias}.media_l3Id = {linksTableAlias}.media_l3id \r\n" +
            $"      AND {mediaTableAlias}.media_l4Id = {linksTableAlias}.media_l4id\r\n" +
            $"  INNER JOIN {scenesTableAlias} \r\n" +
            $"    ON {(int)MediaType.Scene} = {scenesTableAlias}.media_mediaType  \r\n" +
            $"      AND {linksTableAlias}.link_l1Id = {scenesTableAlias}.media_l1id \r\n" +
            $"      AND {linksTableAlias}.link_L2Id = {scenesTableAlias}.media_l2id \r\n" +
            $"      AND {linksTableAlias}.link_l3Id = {scenesTableAlias}.media_l3id \r\n" +
            $"      AND 0 = {scenesTableAlias}.media_l4id"; 
    }

    /// <summary>
    /// Yields one row per l2media scene whose SourceType equals attachmentMediaType. The media key
    /// comes from SourceId and the scene key comes from the scene row itself. With no
    /// sceneMediaType, scenes of type Deposition, Timeline and Issue are all included.
    /// </summary>
    static string GetFilterWithSelectForScenes(MediaType attachmentMediaType, MediaType? sceneMediaType = null)
    {
        var mediaCondition = sceneMediaType.HasValue
            ? $"MediaType={(int)sceneMediaType.Value}"
            : $"MediaType IN ({(int)MediaType.Deposition},{(int)MediaType.Timeline},{(int)MediaType.Issue})";
        // Appending '.0.0.0' ensures at least three dots, so SourceId '12.3' becomes '12.3.0.0.0'.
        // SQLite's substr with start 0 and length n returns n-1 characters, which is the text
        // before the first dot. Here that gives l1 12; the remainder after that dot gives l2 3,
        // and the next remainder gives l3 0. Level 4 is always 0.
        return
            $"SELECT\r\n" +
            $"  SourceType media_mediaType,\r\n" +
            $"               CAST (substr(SourceId || '.0.0.0', 0, \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')) AS INTEGER)                   media_l1id,\r\n" +
            $"         CAST(substr(substr(SourceId || '.0.0.0',   \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1), 0, \r\n" +
            $"               instr(substr(SourceId || '.0.0.0',   \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          media_l2id,\r\n" +
            $"  CAST(substr(substr(substr(SourceId || '.0.0.0',    \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1),   \r\n" +
            $"               instr(substr(SourceId || '.0.0.0',    \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1), '.')+1), 0, \r\n" +
            $"        instr(substr(substr(SourceId || '.0.0.0',    \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1), \r\n" +
            $"               instr(substr(SourceId || '.0.0.0',   \r\n" +
            $"                      instr(SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) media_l3id,\r\n" +
            $"  0          media_l4id,\r\n" +
            $"  mediaType  scene_mediaType,\r\n" +
            $"  l1id       scene_l1id,\r\n" +
            $"  autoId     scene_l2id,\r\n" +
            $"  0          scene_l3Id,\r\n" +
            $"  0          scene_l4Id\r\n" +
            $"FROM \r\n" +
            $"  l2media l2\r\n" +
            $"WHERE\r\n" +
            $"  {mediaCondition}\r\n" +
            $"  AND SourceType={(int)attachmentMediaType}";
    }
    
    /// <summary>
    /// Same SourceId parsing as the scene version, but over level-4 rows of type Link. Joins the
    /// link row to its level-3 and level-2 parents to get the L1Id and the level-2 AutoId for the
    /// link key.
    /// </summary>
    static string GetFilterWithSelectForLinks(MediaType attachmentMediaType)
    {
        return
            $"SELECT \r\n" +
            $"  l4.SourceType media_mediaType,\r\n" +
            $"                CAST (substr(l4.SourceId || '.0.0.0', 0, \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')) AS INTEGER)                   media_l1id,\r\n" +
            $"         CAST (substr(substr(l4.SourceId || '.0.0.0',    \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1), 0, \r\n" +
            $"                instr(substr(l4.SourceId || '.0.0.0', \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1), '.')) AS INTEGER)          media_l2id,\r\n" +
            $"  CAST (substr(substr(substr(l4.SourceId || '.0.0.0',   \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1),    \r\n" +
            $"                instr(substr(l4.SourceId || '.0.0.0', \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1), '.')+1), 0, \r\n" +
            $"         instr(substr(substr(l4.SourceId || '.0.0.0', \r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1), \r\n" +
            $"                instr(substr(l4.SourceId || '.0.0.0',\r\n" +
            $"                       instr(l4.SourceId || '.0.0.0', '.')+1), '.')+1), '.')) AS INTEGER) media_l3id,\r\n" +
            $"  0             media_l4id,  \r\n" +
            $"  l4.mediaType  link_mediaType,\r\n" +
            $"  l2.L1Id       link_l1id,\r\n" +
            $"  l2.AutoId     link_l2Id,\r\n" +
            $"  l4.l3Id       link_l3Id,\r\n" +
            $"  l4.autoId     link_l4Id\r\n" +
            $"FROM\r\n" +
            $"  l4media l4\r\n" +
            $"INNER JOIN \r\n" +
            $"  l3Media l3 ON l3.AutoId = l4.L3Id\r\n" +
            $"INNER JOIN \r\n" +
            $"  L2Media l2 ON l2.AutoId = l3.l2id\r\n" +
            $"WHERE \r\n" +
            $"  l4.MediaType = {(int)MediaType.Link} \r\n" +
            $"  AND l4.SourceType={(int)attachmentMediaType}";
    }

    #endregion
    
    
    /// <summary>
    /// Runs sql on cmd and collects column 0 of each row as an Int32; the reader is disposed on
    /// return or on exception, and no rows gives an empty array.
    /// </summary>
    static IReadOnlyArray<int> SelectPrimaryKeys(string sql, IDbCommand cmd)
    {
        var keys = new List<int>();
        cmd.CommandText = sql;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            keys.Add(rd.GetInt32(0));
        }
        return keys.AsReadOnlyArray();
    }

    /// <summary>
    /// Links records that were read together, without further queries. ToDictionary throws
    /// ArgumentException if two depositions, segments, clips or media records share a key.
    /// Cancellation is checked before the maps are built and on every record.
    /// </summary>
    static void AssignAssociatedRecords(IReadOnlyList<IRecord> records, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Children are grouped by ParentKey so each parent later finds all its children with one
        // lookup by its RecordKey.
        var childMap = records.OfType<IChildRecord>()
            .GroupBy(r => r.ParentKey)
            .ToDictionary(gp => gp.Key, gp => gp.ToList());

        var depositionMap = records.OfType<Deposition>().ToDictionary(r => r.PrimaryKey);
        var segmentMap = records.OfType<ISegmentRecord>().ToDictionary(r => r.PrimaryKey);
        var clipMap = records.OfType<IClipRecord>().ToDictionary(r => r.PrimaryKey);

        foreach (var record in records)
        {
            token.ThrowIfCancellationRequested();
            // The switch takes the first matching case, so a Limit or a Transcript record is never
            // also handled as a parent here.
            switch (record)
            {
                case Limit limit:
                    // L3Id 0 means the limit belongs to a segment, found by L2Id; a positive L3Id
                    // means it belongs to a clip, found by L3Id. A negative L3Id is attached to
                    // nothing.
                    if (limit.L3Id == 0 && segmentMap.TryGetValue(limit.L2Id, out var segmentForLimit))
                    {
                        segmentForLimit.Limit = limit;
                    }
                    else if (limit.L3Id > 0 && clipMap.TryGetValue(limit.L3Id, out var clipForLimit))
                    {
                        clipForLimit.Limit = limit;
                    }
                    
                    break;
                case Transcript transcript:
                    // Transcripts are matched to depositions by L1Id.
                    if (depositionMap.TryGetValue(transcript.L1Id, out var depositionForTranscript))
                    {
                        depositionForTranscript.Transcript = transcript;
                    }
                    break;
                case IParentRecord parent:
                {
                    if (childMap.TryGetValue(record.RecordKey, out var children))
                    {
                        foreach (var child in children) child.Parent = parent;
                    }
                    break;
                }
            }
        }

        // Attachments are resolved in a second pass over the same records, keyed by RecordKey.
        var mediaMap = records.OfType<IMediaRecord>().ToDictionary(r => r.RecordKey);
        foreach (var record in records)
        {
            token.ThrowIfCancellationRequested();
            
            switch (record)
            {
                case ISceneRecord scene:
                {
                    var key = scene.AttachmentDatabaseId.RecordKey;
                    if (mediaMap.TryGetValue(key, out var attachment))
                    {
                        scene.Attachment = attachment;
                    }
                    break;
                }
                case Link link:
                {
                    var key = link.AttachmentDatabaseId.RecordKey;
                    if (mediaMap.TryGetValue(key, out var attachment))
                    {
                        link.Attachment = attachment;
                    }
                    break;
                }
                case IAnnotationRecord annotation:
                {
                    // Only shared ids whose media record is also an IAnnotationRecord are added,
                    // and they are appended to whatever SharedAnnotations already holds.
                    foreach (var key in annotation.GetSharedDatabaseIds())
                    {
                        if (mediaMap.TryGetValue(key.RecordKey, out var sharedMedia) &&
                            sharedMedia is IAnnotationRecord sharedRecord)
                        {
                            annotation.SharedAnnotations.Add(sharedRecord);
                        }
                    }
                    break;
                }
            }
        }
    }
}
