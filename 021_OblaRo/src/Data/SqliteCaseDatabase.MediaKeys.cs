using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Data
{
  /// <summary>
  /// Represents an SqliteCaseDatabase
  /// </summary>
  public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
  {

    /// <summary>
    /// Obtains a list of media database identifiers for which the file attachment, as specified by the database
    /// identifier's SourceId() property, is missing from the Case Directory associated with this database.
    /// </summary>
    /// <returns>A list of media database identifiers for media with missing file attachments.</returns>
    private IReadOnlyArray<DatabaseId> SelectMediaIdsHavingMissingAttachments(ITransaction txn, CancellationToken token = default)
    {
      // The attachment reference is split on '.' into up to three ids. Appending '.0.0.0' ensures
      // every instr call finds a dot, so missing segments parse as 0. In SQLite, substr(x, 0, n)
      // returns n-1 characters, which cuts each piece just before its dot. For example, "12.5"
      // becomes "12.5.0.0.0", giving att_l1id 12, att_l2id 5 and att_l3id 0. A NULL SourceId stays
      // NULL through the concatenation, so its row matches none of the conditions below.
      string sql = $"""
          SELECT
            scripts.MediaType l1Type,
            s.L1Id l1id,
            s.AutoId l2id,
            0 l3id,
            0 l4id
          FROM(
            SELECT *,
                            CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
                     CAST(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 0, 
                           instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
              CAST(substr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 
                           instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
                    instr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 
                           instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
              0 att_l4id
            FROM L2Media
            WHERE MediaType IN(14, 6)
            order by AutoId
          ) s
          INNER JOIN
            L1Media scripts ON scripts.AutoId = s.L1Id
          LEFT OUTER JOIN
            L1Media l1 ON l1.AutoId = s.att_l1id AND s.att_l1id > 0
          LEFT OUTER JOIN
            L2Media l2 ON l2.AutoId = s.att_l2id AND s.att_l2id > 0
          LEFT OUTER JOIN
            L3Media l3 ON l3.AutoId = s.att_l3id AND s.att_l3id > 0
          where
            l1.AutoId is null and s.att_l1Id > 0
            OR l2.AutoId is null and s.att_l2Id > 0
            OR l3.AutoId is null and s.att_l3Id > 0
          union all
          SELECT
            links_l1.MediaType l1Type,
            links_l1.AutoId l1id,
            links_l2.AutoId l2id,
            links_l3.AutoId l3id,
            links_l4.AutoId l4id
          FROM(
            SELECT *,
                            CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
                     CAST(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0, 
                           instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
              CAST(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 
                           instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0, 
                    instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
                           instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
              0 att_l4id
            FROM L4Media
            WHERE MediaType = 11 AND SourceId IS NOT NULL AND SourceId <> '' AND SourceId <> '0'
            order by AutoId
          ) links_l4
          INNER JOIN
            L3Media links_l3 ON links_l3.AutoId = links_l4.L3Id
          INNER JOIN
            L2Media links_l2 ON links_l2.AutoId = links_l3.L2Id
          INNER JOIN
            L1Media links_l1 ON links_l1.AutoId = links_l2.L1Id
          LEFT OUTER JOIN
            L1Media l1 ON l1.AutoId = links_l4.att_l1id AND links_l4.att_l1id > 0
          LEFT OUTER JOIN
            L2Media l2 ON l2.AutoId = links_l4.att_l2id AND links_l4.att_l2id > 0
          LEFT OUTER JOIN
            L3Media l3 ON l3.AutoId = links_l4.att_l3id AND links_l4.att_l3id > 0
          where
            l1.AutoId is null and links_l4.att_l1Id > 0
            OR l2.AutoId is null and links_l4.att_l2Id > 0
            OR l3.AutoId is null and links_l4.att_l3Id > 0
          ORDER BY l1id, l2id, l3id, l4id
        """;

      var elements = new List<DatabaseId>();

      SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      // The ids are sorted before Dedupe runs, and the result is returned in identifier order.
      elements.Sort();
      elements.Dedupe();

      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Obtains a list of notebook database identifiers for which the file attachment, as specified by the database
    /// identifier's SourceId() property, is missing from the Case Directory associated with this database.
    /// </summary>
    /// <returns>A list of notebook database identifiers for notebooks with missing file attachments.</returns>
    private IReadOnlyArray<DatabaseId> SelectNotebookIdsHavingMissingAttachments(ITransaction txn, CancellationToken token = default)
    {
      // The depth starts at 4 and doubles (4, 8, 16, ...) while any result uses every generation
      // column, because that notebook's ancestor chain may have been cut off. Each retry re-runs
      // the full query.
      var maxGen = 4;
      var elements = SelectNotebookIdsHavingMissingAttachments(txn, maxGen, token);
      while (elements.Any(n => n.Count == maxGen))
      {
        maxGen *= 2;
        elements = SelectNotebookIdsHavingMissingAttachments(txn, maxGen, token);
      }
      return elements;
    }


    /// <summary>
    /// Obtains a list of notebook database identifiers for which the file attachment, as specified by the database
    /// identifier's SourceId() property, is missing from the Case Directory associated with this database.
    /// </summary>
    /// <returns>A list of notebook database identifiers for notebooks with missing file attachments.</returns>
    private IReadOnlyArray<DatabaseId> SelectNotebookIdsHavingMissingAttachments(ITransaction txn, int maxGenerations = 10, CancellationToken token = default)
    {
      // At least 2 generations are queried so that the loop below adds at least one parent join.
      maxGenerations = Math.Max(2, maxGenerations);
      var selects = new List<string>() { "n1.AutoId n1id" };
      var leftJoins = new List<string>();
      // Each join finds the parent of the previous generation, so the columns run from the flagged
      // notebook up through its ancestors. Levels above the root come back NULL. For example,
      // maxGenerations 3 gives n1id, n2id and n3id, with n2 joined on n1.ParentId and n3 on
      // n2.ParentId.
      for (int n = 2; n <= maxGenerations; n++)
      {
        selects.Add($"n{n}.AutoId n{n}id");
        leftJoins.Add($"LEFT OUTER JOIN Notebooks n{n} on n{n}.AutoId = n{n - 1}.ParentId");
      }

      // For notebooks, the attachment reference is read from Name and split the same way as
      // SourceId: missing segments parse as 0. Only rows with Flags = 1 are examined.
      var sql = $"""
        SELECT
          {string.Join(",", selects)}
        FROM (
          SELECT AutoId,ParentId,
                          CAST (substr(Name || '.0.0.0', 0, instr(Name || '.0.0.0', '.') ) AS INTEGER) att_l1id,
                   CAST (substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 0, 
                          instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') ) AS INTEGER) att_l2id,
            CAST (substr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 
                          instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), 0, 
                   instr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
                          instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), '.') ) AS INTEGER) att_l3id,
            0 att_l4id
          FROM Notebooks
            WHERE Flags = 1
          ) n1
          {string.Join(" ", leftJoins)}
          LEFT OUTER JOIN
            L1Media l1 ON l1.AutoId = n1.att_l1id AND n1.att_l1id > 0
          LEFT OUTER JOIN
            L2Media l2 ON l2.AutoId = n1.att_l2id AND n1.att_l2id > 0
          LEFT OUTER JOIN
            L3Media l3 ON l3.AutoId = n1.att_l3id AND n1.att_l3id > 0
          where
            l1.AutoId is null and n1.att_l1Id > 0
            OR l2.AutoId is null and n1.att_l2Id > 0
            OR l3.AutoId is null and n1.att_l3Id > 0 
        """;

      var elements = new List<DatabaseId>();

      SelectNotebookDatabaseIds(txn, sql, true, elements, token: token);
      // Results are sorted and deduplicated, so the caller gets each notebook identifier once, in
      // order.
      elements.Sort();
      elements.Dedupe();

      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Obtains the total duration of audiovisuals (Timeline Clips and Teleprompter Segments) identified by the specified data ids.
    /// </summary>
    /// <param name="segmentOrClipKeys">Ids of the teleprompter segments and timeline clips to query.</param>
    /// <returns>The duration of the audiovisuals identified by the specified data ids.</returns>
    private TimeSpan SelectAudiovisualDuration(ITransaction txn, IReadOnlyArray<DatabaseId> segmentOrClipKeys, CancellationToken token = default)
    {
      var duration = TimeSpan.Zero;
      var durations = new List<double>();

      // Keys are processed in batches of MaxInArgumentCount so each IN list stays within the
      // argument limit. The batch sums are added into one total.
      foreach (var values in segmentOrClipKeys.Batch(MaxInArgumentCount))
      {
        // Segment keys are matched on the Limits l2id column and clip keys on l3id. Keys of any
        // other record type are ignored.
        var segments = values.Where(k => k.Is<ISegmentRecord>()).Select(k => k.PrimaryKey).ToReadOnly();
        var clips = values.Where(k => k.Is<IClipRecord>()).Select(k => k.PrimaryKey).ToReadOnly();

        // Set up where clauses to filter the rows of the table to items included in the select clause
        var l2ids = segments.Count > 0 ? String.Join(",", segments) : "-1";
        // An empty IN () is a syntax error in SQLite, so -1 stands in for an empty key set. Over
        // no rows, sum() gives NULL, and the outer sum skips it.
        var l3ids = clips.Count > 0 ? String.Join(",", clips) : "-1";

        var sql = $"""
          SELECT
            sum(Duration)
          FROM (
            SELECT
              sum(Stop - Start) Duration
            FROM
              Limits
            WHERE
              l2id IN ({l2ids})
            UNION ALL
            SELECT
              sum(Stop - Start) Duration
            FROM
              Limits
            WHERE
              l3id IN ({l3ids})
          )
          """;

        // Stop - Start is read as seconds. For example, Limits of 2.5 and 10.0 contribute 7.5 s.
        SelectValue(txn, sql, TryGetNumber, durations, token: token);
        // When no number is collected, DefaultIfEmpty makes the batch add zero.
        duration += TimeSpan.FromSeconds(durations.DefaultIfEmpty().Sum());
        // The list is cleared so the next batch does not add these values again.
        durations.Clear();
      }

      return duration;
    }


    /// <summary>
    /// Obtains the total duration of audiovisuals (Timeline Clips and Teleprompter Segments) that have a media database record
    /// with a MediaType of MediaType.B1, B2, B3 which are within the scene described by the specified data id.
    /// </summary>
    /// <param name="scriptOrSceneIds">Ids of the media scenes.</param>
    /// <returns>The duration of the media scenes identified by the specified data id.</returns>
    private TimeSpan SelectSceneDuration(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
    {
      var duration = TimeSpan.Zero;
      var durations = new List<double>();

      var clauses = new List<string>();

      foreach (var elements in scriptOrSceneIds.Batch(MaxInArgumentCount))
      {
        // A batch that yields no where clause adds nothing to the total.
        if (TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", elements, out var clause))
        {
          clauses.Add($"({clause})");
        }
      }

      // The where clauses of all batches are joined into one statement, so a limit that two
      // batches share is summed once.
      if (clauses.Count > 0)
      {
        var ssWhere = string.Join(" OR ", clauses);

        // Arguments
        // ssWhere - result from TryGetWhereClauseForScriptOrScene.
        // WaitSeconds is added as a separate operation as a scene can include cameras and/or presentations (MediaType.B2)
        // within it's scope, and those components of the scene are never "completed", i.e. only visually appear for a number of
        // seconds specified in the WaitSeconds property.
        int[] segmentSourceTypes = { (int)AVSource.AVFile, (int)AVSource.Stream };
        int[] clipSourceTypes = { (int)AVSource.ScoreboardFile, (int)AVSource.ScoreboardStream };
        int[] presentSourceTypes = { (int)AVSource.AnyPresent, (int)AVSource.ImageFile };
        int[] liveMediaTypes = { (int)MediaType.B3, (int)MediaType.B1, (int)MediaType.B2 };

        // For file and stream sources, the second segment of SourceId is an L2 id. For example,
        // "3.17" gives l2id 17. For scoreboard sources, the third segment is an L3 id. The Limits
        // rows for those ids are summed. ssWhere is applied in all three branches, so each one
        // sees the same scene scope.
        var sql = $"""
          SELECT
            sum(duration) Duration
          FROM (
            SELECT
              sum(Stop-Start) Duration
            FROM
              Limits where L2Id IN (
                SELECT DISTINCT
                  cast(substr(substr(l2.s, instr(l2.s, '.')+1), 0, instr(substr(l2.s, instr(l2.s, '.') + 1), '.')) as integer) l2id
                FROM (
                  SELECT
                    SourceId || '.0.0.0' s,
                    cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
                  FROM
                    L2Media
                  WHERE
                    MediaType IN ({String.Join(",", liveMediaTypes)})
                    AND ({ssWhere})
                    AND SourceType IN ({String.Join(",", segmentSourceTypes)})
                    AND SourceId IS NOT NULL
                ) l2
              )
            UNION ALL
            SELECT
              sum(Stop-Start) Duration
            FROM
              Limits where L3Id IN (
                SELECT DISTINCT
                  cast(substr(substr(substr(l2.s, instr(l2.s, '.')+1),
                               instr(substr(l2.s, instr(l2.s, '.')+1), '.')+1), 0,
                        instr(substr(substr(l2.s, instr(l2.s, '.')+1),
                               instr(substr(l2.s, instr(l2.s, '.')+1), '.')+1), '.')) as integer) l3id
                FROM (
                  SELECT
                    SourceId || '.0.0.0' s,
                    cast(substr(SourceId, 0, instr(SourceId, '.')) as integer) l1id
                  FROM
                    L2Media
                  WHERE
                    MediaType IN ({String.Join(",", liveMediaTypes)})
                    AND ({ssWhere})
                    AND SourceType IN ({String.Join(",", clipSourceTypes)})
                    AND SourceId IS NOT NULL
                ) l2
              )
            UNION ALL
            SELECT
              sum(WaitSeconds) Duration
            FROM
              L2Media
            WHERE
              MediaType IN ({String.Join(",", liveMediaTypes)})
              AND ({ssWhere})
              AND SourceType IN ({String.Join(",", presentSourceTypes)})
              AND SourceId IS NOT NULL
          ) t
          """;

        // The outer sum ignores branches whose sum is NULL, so a scene with only presentations
        // still returns its WaitSeconds.
        SelectValue(txn, sql, TryGetNumber, durations, token: token);
        duration += TimeSpan.FromSeconds(durations.DefaultIfEmpty().Sum());
        durations.Clear();
      }

      return duration;
    }


    // gets a SQL where clause that matches any of the specified integer values in the specified field,
    // combining the batched clauses with OR; yields "(0=1)" when there are no values.
    private string GetWhereClauseForIntegerInAny(
      string fieldName,
      IReadOnlyArray<int> values)
    {
      // "(0=1)" is always false. An empty key set therefore matches no rows while the SQL stays
      // valid.
      var clauses = GetWhereClausesForIntegerInAny(fieldName, values);
      if (clauses.Count == 0)
        return "(0=1)";
      return "(" + String.Join(" OR ", clauses) + ")";
    }


    // gets the batched SQL where clauses that match any of the specified integer values in the specified field,
    // using range filters when the values form ranges, and equality filters otherwise.
    private List<string> GetWhereClausesForIntegerInAny(
      string fieldName,
      IReadOnlyArray<int> values)
    {
      var clauses = new List<string>();

      // Each clause covers at most MaxInArgumentCount ranges or values. Empty input yields no
      // clauses, so callers run no query and return an empty result.
      if (values.TryGetRanges(out var ranges))
      {
        foreach (var subranges in ranges.Batch(MaxInArgumentCount))
          clauses.Add(Expr.FilterNumericBetweenAny(fieldName, subranges.ToList()));
      }
      else
      {
        foreach (var batch in values.Batch(MaxInArgumentCount))
          clauses.Add(Expr.FilterNumericEqualsAny(fieldName, batch.Cast<int?>().ToList()));
      }

      return clauses;
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type, as well as the descendant ids to each media record
    /// identified in the specifed primary keys, up to a maximum level of descendants (L1 has 3 descendants: L2, L3, and L4)
    /// included in addition to the media record specified by the primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries, as well as all descendants.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL1MediaDescendantKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();

      foreach (var clause in GetWhereClausesForIntegerInAny("l1.AutoId", primaryKeys))
      {
        // The LEFT OUTER JOINs keep records that have no children, so each L1 row appears even if
        // it has no descendants. A record with several leaf paths yields one row per path.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            l3.AutoId l3id,
            l4.AutoId l4id
          FROM
            l1media l1
          LEFT OUTER JOIN
            l2media l2 ON l1.AutoId = l2.l1id
          LEFT OUTER JOIN
            l3media l3 ON l2.AutoId = l3.l2id
          LEFT OUTER JOIN
            l4media l4 ON l3.AutoId = l4.l3id
          WHERE
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      return IncludeAncestorIds(elements, 2).AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type, as well as the descendant ids to each media record
    /// identified in the specifed primary keys, up to a maximum level of descendants (L2 has 2 descendants: L3, and L4)
    /// included in addition to the media record specified by the primary keys.
    /// primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries, as well as all descendants.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL2MediaDescendantKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();
      foreach (var clause in GetWhereClausesForIntegerInAny("l2.AutoId", primaryKeys))
      {
        // The INNER JOIN to l1media drops L2 rows whose parent L1 row is absent. The LEFT OUTER
        // JOINs keep L2 rows with no descendants.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            l3.AutoId l3id,
            l4.AutoId l4id
          FROM
            l2media l2
          INNER JOIN
            l1media l1 ON l1.AutoId = l2.l1id
          LEFT OUTER JOIN
            l3media l3 on l2.AutoId = l3.l2id
          LEFT OUTER JOIN
            l4media l4 on l3.AutoId = l4.l3id
          WHERE 
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      return IncludeAncestorIds(elements, 3).AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type, as well as the descendant ids to each media record
    /// identified in the specifed primary keys, up to a maximum level of descendants (L3 has 1 descendant: L4)
    /// included in addition to the media record specified by the primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries, as well as all descendants.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL3MediaDescendantKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();
      foreach (var clause in GetWhereClausesForIntegerInAny("l3.AutoId", primaryKeys))
      {
        // The INNER JOINs drop L3 rows whose L2 or L1 ancestor is absent.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            l3.AutoId l3id,
            l4.AutoId l4id
          FROM
            l3media l3
          INNER JOIN
            l2media l2 ON l2.AutoId = l3.l2id
          INNER JOIN
            l1media l1 ON l1.AutoId = l2.l1id
          LEFT OUTER JOIN
            l4media l4 on l3.AutoId = l4.l3id
          WHERE 
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      return IncludeAncestorIds(elements, 4).AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type of each media record identified in the specifed primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL1MediaKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();

      foreach (var clause in GetWhereClausesForIntegerInAny("l1.AutoId", primaryKeys))
      {
        // The lower levels are set to 0, so each identifier names the L1 record itself and none of
        // its children.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            0 l2id,
            0 l3id,
            0 l4id
          FROM
            l1media l1
          WHERE
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      // Several clauses can each add rows, so the combined list is sorted and deduplicated.
      elements.Sort();
      elements.Dedupe();
      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type of each media record identified in the specifed primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL2MediaKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();
      foreach (var clause in GetWhereClausesForIntegerInAny("l2.AutoId", primaryKeys))
      {
        // The INNER JOIN drops L2 rows whose parent L1 row is absent. l3id and l4id are set to 0
        // so the identifier names the L2 record.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            0 l3id,
            0 l4id
          FROM
            l2media l2
          INNER JOIN
            l1media l1 ON l1.AutoId = l2.l1id
          WHERE 
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      elements.Sort();
      elements.Dedupe();
      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type of each media record identified in the specifed primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL3MediaKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();
      foreach (var clause in GetWhereClausesForIntegerInAny("l3.AutoId", primaryKeys))
      {
        // The INNER JOINs drop L3 rows whose L2 or L1 ancestor is absent. l4id is set to 0.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            l3.AutoId l3id,
            0 l4id
          FROM
            l3media l3
          INNER JOIN
            l2media l2 ON l2.AutoId = l3.l2id
          INNER JOIN
            l1media l1 ON l1.AutoId = l2.l1id
          WHERE 
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      elements.Sort();
      elements.Dedupe();
      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Selects from the media tables the zero-based index and media type of each media record identified in the specifed primary keys.
    /// </summary>
    /// <param name="txn">The read transaction.</param>
    /// <param name="primaryKeys">The primary keys of the media record being queries.</param>
    /// <param name="token">Cancellation token use to cancel the current query.</param>
    private IReadOnlyArray<DatabaseId> SelectL4MediaKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      var elements = new List<DatabaseId>();
      foreach (var clause in GetWhereClausesForIntegerInAny("l4.AutoId", primaryKeys))
      {
        // The INNER JOINs drop L4 rows with any missing ancestor, so each identifier carries its
        // full L1-to-L4 path.
        var sql = $"""
          SELECT
            l1.MediaType l1type,
            l1.AutoId l1id,
            l2.AutoId l2id,
            l3.AutoId l3id,
            l4.AutoId l4id
          FROM
            l4media l4
          INNER JOIN
            l3media l3 ON l3.AutoId = l4.l3id
          INNER JOIN
            l2media l2 ON l2.AutoId = l3.l2id
          INNER JOIN
            l1media l1 ON l1.AutoId = l2.l1id
          WHERE 
            {clause}
          """;

        SelectValue(txn, sql, TryGetMediaDatabaseId, elements, token: token);
      }

      elements.Sort();
      elements.Dedupe();
      return elements.AsReadOnlyArray();
    }


    /// <summary>
    /// Obtains a list of notebook database identifiers for all the descendants of the notebooks identified in the
    /// <paramref name="primaryKeys"/> array, increasing the generation depth queried until no descendants are cut off.
    /// </summary>
    /// <param name="primaryKeys">The array of integer keys identifying the notebooks for which descendants are requested.</param>
    /// <returns>A non-null list of notebook database identifiers for the descendant notebooks.</returns>
    private IReadOnlyArray<DatabaseId> SelectNotebookDescendantKeys(ITransaction txn, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
    {
      // The depth starts at 4 and doubles while any identifier fills every generation, because
      // deeper descendants may have been cut off. Each retry re-runs the full query.
      var maxGen = 4;
      var elements = SelectNotebookDescendantKeys(txn, primaryKeys, maxGen, token);
      while (elements.Any(n => n.Count == maxGen))
      {
        maxGen *= 2;
        elements = SelectNotebookDescendantKeys(txn, primaryKeys, maxGen, token);
      }
      return elements;
    }
  }
}
