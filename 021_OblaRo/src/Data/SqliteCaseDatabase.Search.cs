/*
 * Builds and runs the SQLite queries behind record search and the lookups that turn scripts,
 * scenes, notebooks and links into media keys. CreateSelectIdsSql turns each search filter into
 * one CTE per enabled match level, can pair those CTEs with scene and link CTEs, and unions
 * everything into one grouped, relevance-ordered query. Whether the search index is current is
 * read from whether L2SearchLog holds any rows. The key lookups parse dotted id strings inside
 * SQL, run one query per batch of at most MaxInArgumentCount ids, and then sort the merged
 * results. The public methods pass exceptions to HandleError and then rethrow them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;


namespace OblaRo.Data;
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
	/// <summary>
	/// True only when the match level reaches Contains and CanUseSearchIndex accepts the query, so
	/// Exact and BeginsWith searches never count as index reads here.
	/// </summary>
	private static bool WouldReadSearchIndex(IRecordSearchOptions options) =>
		options.QueryMatchLevel >= RecordSearchQueryMatchLevel.Contains && CanUseSearchIndex(options.Query);

	/// <summary>
	/// The index is current only when L2SearchLog has no rows. A generic SQLITE_ERROR, such as when
	/// the table is missing, is reported as not current.
	/// </summary>
	internal bool IsSearchIndexCurrent(ITransaction txn)
	{
		GetDb(txn, out _, out var mdb);
		using var index = mdb.CreateCommand();
		index.CommandText = "SELECT EXISTS (SELECT 1 FROM L2SearchLog)";
		try
		{
			// EXISTS yields 0 or 1, and 0 means nothing is pending in the log.
			return Convert.ToInt32(index.ExecuteScalar()) == 0;
		}
		catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
		{
			return false;
		}
	}

	/// <summary>
	/// Reports true when L2SearchLog holds rows. A missing log table gives false, the same as the
	/// index check does, so a database without the table counts as neither current nor waiting.
	/// </summary>
	public bool IsSearchLogWaiting(ITransaction txn)
	{
		// Once a replay has failed, this returns false without running any query.
		if (_hasSearchReplayFailed) return false;

		try
		{
			GetDb(txn, out _, out var mdb);
			using var probe = mdb.CreateCommand();
			probe.CommandText = "SELECT EXISTS (SELECT 1 FROM L2SearchLog)";
			try
			{
				return Convert.ToInt32(probe.ExecuteScalar()) != 0;
			}
			catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
			{
				return false;
			}
		}
		catch (Exception ex)
		{
			// Other failures go to HandleError, with the transaction deciding whether a retry is
			// allowed, and are then rethrown with their original stack.
			HandleError(ex, null, txn.IsRetryAllowed);
			throw;
		}
	}

	/// <summary>
	/// Matches the corrupt-virtual-table extended code, or a generic SQLITE_ERROR whose message
	/// names a missing index, a missing L2PageSearch table, a missing module or a missing
	/// tokenizer. The message checks ignore case.
	/// </summary>
	private static bool IsSearchStructureUnusable(Microsoft.Data.Sqlite.SqliteException ex) =>
		ex.SqliteExtendedErrorCode == SqliteCorruptVirtualTable ||
		(ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR &&
		 (ex.Message.Contains("no such index", StringComparison.OrdinalIgnoreCase) ||
		  ex.Message.Contains("no such table: L2PageSearch", StringComparison.OrdinalIgnoreCase) ||
		  ex.Message.Contains("no such module", StringComparison.OrdinalIgnoreCase) ||
		  ex.Message.Contains("no such tokenizer", StringComparison.OrdinalIgnoreCase)));

	/// <summary>
	/// Returns the full search SQL, or null when no filter yields a CTE. Match levels are
	/// cumulative, so each level at or below the requested one adds its own CTE for each usable
	/// filter. Contains, for example, produces an exact, a begins-with and a contains CTE per
	/// filter. The two flags are forwarded only to the L2 builder.
	/// </summary>
	internal string CreateSelectIdsSql(IRecordSearchOptions options, bool useIndexHints = true, bool useSearchIndex = true)
	{
		var query = options.Query;
		var mid = default(MediaId?);
		// The query also counts as a media id only when some filter admits any media and the text
		// parses. That id is then passed to every per-level select builder.
		if (options.Filters.Any(f => f.IsAnyMedia) && MediaId.TryParse(query, MediaIdParseOption.Clean, out var parsedId))
		{
			mid = parsedId;
		}

		var exactGroups = new List<string>();
		var beginsWithGroups = new List<string>();
		var containsGroups = new List<string>();
		var withMediaToScene = new Dictionary<string, string>();
		var withMediaToLinked = new Dictionary<string, string>();
		var matchLevel = options?.QueryMatchLevel ?? RecordSearchQueryMatchLevel.Exact;
		var filters = options?.Filters.ToList() ?? [];
		var admittedMediaOnly = options?.AdmittedMediaOnly ?? false;
		var allSelects = new List<string>();
		var range = options?.ResultRange ?? null as RangeI?;

		foreach (var f in filters)
		{
			var exactSelect = default(string);
			var beginsWithSelect = default(string);
			var containsSelect = default(string);

			if (f.MediaType?.IsL1MediaType() ?? false)
			{
				// The synced-transcript condition is forwarded only for AudioTrack filters. For
				// every other L1 type it is null.
				var hsTranscript = f.HasSyncedTranscript is { } hst && f.MediaType is MediaType.AudioTrack ? (bool?)hst : null;
				if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
					exactSelect = GetFilterWithSelectForL1(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.Exact, admittedMediaOnly, hsTranscript);
				if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
					beginsWithSelect = GetFilterWithSelectForL1(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.BeginsWith, admittedMediaOnly, hsTranscript);
				if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
					containsSelect = GetFilterWithSelectForL1(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.Contains, admittedMediaOnly, hsTranscript);
			}
			else if (f.MediaType?.IsL2MediaType() ?? false)
			{
				if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
					exactSelect = GetFilterWithSelectForL2(f.MediaType!.Value, range, mid, query, query, RecordSearchQueryMatchLevel.Exact, admittedMediaOnly, useIndexHints, useSearchIndex);
				if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
					beginsWithSelect = GetFilterWithSelectForL2(f.MediaType!.Value, range, mid, query, query, RecordSearchQueryMatchLevel.BeginsWith, admittedMediaOnly, useIndexHints, useSearchIndex);
				if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
					containsSelect = GetFilterWithSelectForL2(f.MediaType!.Value, range, mid, query, query, RecordSearchQueryMatchLevel.Contains, admittedMediaOnly, useIndexHints, useSearchIndex);
			}
			else if (f.MediaType?.IsL3MediaType() ?? false)
			{
				if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
					exactSelect = GetFilterWithSelectForL3(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.Exact, admittedMediaOnly);
				if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
					beginsWithSelect = GetFilterWithSelectForL3(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.BeginsWith, admittedMediaOnly);
				if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
					containsSelect = GetFilterWithSelectForL3(f.MediaType!.Value, range, mid, query, RecordSearchQueryMatchLevel.Contains, admittedMediaOnly);
			}
			else continue;

			// Each name takes its list's current count, so the first usable filter gives
			// media0_exact and the second gives media1_exact. A name for a level above matchLevel
			// is built but never added.
			var exactName = $"media{exactGroups.Count}_exact";
			var beginsWithName = $"media{beginsWithGroups.Count}_beginswith";
			var containsName = $"media{containsGroups.Count}_contains";

			if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
			{
				exactGroups.Add(exactName);
				allSelects.Add($"{exactName} AS ({exactSelect})");
			}

			if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
			{
				beginsWithGroups.Add(beginsWithName);
				allSelects.Add($"{beginsWithName} AS ({beginsWithSelect})");
			}

			if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
			{
				containsGroups.Add(containsName);
				allSelects.Add($"{containsName} AS ({containsSelect})");
			}

			// A single scene CTE per filter is shared by all of that filter's match-level CTEs. A
			// linked filter looks up scenes for MediaType.Link instead of its own type.
			if (f.SceneType is { } sceneType)
			{
				var withScenesSelect = GetFilterWithSelectForScenes(f.IsLinked! == true ? MediaType.Link : f.MediaType!.Value, sceneType);
				// The number comes from the map count, which grows by one entry per enabled level.
				// At Contains, the first filter with a scene type gets scenes0 and the next gets
				// scenes3. Names stay unique but are not consecutive.
				var withScenesName = $"scenes{withMediaToScene.Count}";
				allSelects.Add($"{withScenesName} AS ({withScenesSelect})");

				if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
					withMediaToScene.Add(exactName, withScenesName);
				if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
					withMediaToScene.Add(beginsWithName, withScenesName);
				if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
					withMediaToScene.Add(containsName, withScenesName);
			}

			// Link CTEs follow the same pattern: one per linked filter, mapped from each of its
			// match-level CTE names and numbered from the link map's count.
			if (f.IsLinked is true)
			{
				var withLinksSelect = GetFilterWithSelectForLinks(f.MediaType!.Value);
				var withLinksName = $"links{withMediaToLinked.Count}";
				allSelects.Add($"{withLinksName} AS ({withLinksSelect})");

				if (matchLevel >= RecordSearchQueryMatchLevel.Exact)
					withMediaToLinked.Add(exactName, withLinksName);
				if (matchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
					withMediaToLinked.Add(beginsWithName, withLinksName);
				if (matchLevel >= RecordSearchQueryMatchLevel.Contains)
					withMediaToLinked.Add(containsName, withLinksName);
			}
		}

		var selects = new List<string>();

		// Union branches go in level order: every exact CTE, then every begins-with CTE, then
		// every contains CTE. Each branch receives a 1-based ordinal from its position.
		foreach (var match in exactGroups.Concat(beginsWithGroups).Concat(containsGroups))
		{
			if (withMediaToScene.TryGetValue(match, out var withScene))
			{
				// The links union is chosen only when the match CTE also has a scene CTE. Without
				// one, the plain media or scene union is used.
				if (withMediaToLinked.TryGetValue(match, out var withLinks))
				{
					selects.Add(GetFilterUnionSelectForLinks(withLinks, withScene, match, selects.Count + 1));
				}
				else
				{
					selects.Add(GetFilterUnionSelectForScenes(withScene, match, selects.Count + 1));
				}
			}
			else
			{
				selects.Add(GetFilterUnionSelectForMedia(match, selects.Count + 1));
			}
		}

		// Both lists are empty when no filter had an L1, L2 or L3 media type. The caller receives
		// null instead of SQL.
		if (allSelects.Count == 0 || selects.Count == 0)
		{
			return null;
		}

		var limit = GetLimitClause(range);

		// UNION drops identical rows across branches. GROUP BY on the fifteen media, scene and
		// link key columns then folds an item found at several levels into one row, before sorting
		// by sort_relevance and applying the range limit.
		return $$"""
                WITH 
                    {{string.Join($",{Str.Nl}", allSelects)}}
                SELECT
                    *
                FROM (
                    {{string.Join($"{Str.Nl}UNION{Str.Nl}", selects)}}
                ) 
                GROUP BY
                    media_mediaType, media_l1id, media_l2id, media_l3id, media_l4id, 
                    scene_mediaType, scene_l1id, scene_l2id, scene_l3id, scene_l4id,
                    link_mediaType,  link_l1id,  link_l2id,  link_l3id,  link_l4id
                ORDER BY
                    sort_relevance
                {{limit}}
                """;
	}

	public IReadOnlyArray<ISegmentSummary> SelectSegmentSummariesByScene(
		ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
	{
		try
		{
			var segments = new List<SegmentSummary>();
			// Batching keeps each IN list within MaxInArgumentCount. A batch for which no where
			// clause can be built is skipped.
			foreach (var args in scriptOrSceneIds.Batch(MaxInArgumentCount))
			{
				if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", args,
					    out var whereClause)) continue;

				var sql = $$"""
					    SELECT DISTINCT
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
					    FROM (
					      SELECT DISTINCT
					               cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
					        cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
					           0, instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
					        0 l3id,
					        0 l4id
					      FROM
					        L2Media
					      WHERE
					        MediaType IN (
					          {{(int)MediaType.VideoClip}},{{(int)MediaType.Camera}},{{(int)MediaType.Prototype}}
					        )
					        AND SourceType IN (
					          {{(int)MediaSourceType.Sequence}},{{(int)MediaSourceType.AudioTrack}},
					          {{(int)MediaSourceType.PrototypeComponent}},{{(int)MediaSourceType.VideoTrack}}
					        )
					        AND ({{whereClause}})
					    ) s
					    INNER JOIN
					      L1Media l1 ON l1.AutoId = s.l1id
					    INNER JOIN
					      L2Media l2 ON l1.AutoId = l2.L1Id AND s.l2id = l2.AutoId
					    INNER JOIN
					      Limits lim on lim.l2Id = l2.AutoId AND lim.L3Id = 0
					    WHERE
					      s.l2id = l2.AutoId
					    ORDER BY
					      l1id, l2id, l3id, l4id
					    """;

				// Rows are read through TryGetSegmentSummary and appended to the shared list
				// across batches.
				SelectValue(txn, sql, TryGetSegmentSummary, segments, token);
			}

			segments.Sort();
			return ReadOnlyArray.AsReadOnlyArray(segments);
		}
		catch (Exception ex)
		{
			HandleError(ex, null, txn.IsRetryAllowed);
			throw;
		}
	}

	/// <summary>
	/// Only the three script media types run a query, and any other type returns an empty array.
	/// The Children column becomes a count of child scenes. A script with no scenes is still
	/// returned through the LEFT JOIN. A scene whose SourceId names an L2 or L3 row that does not
	/// exist fails the WHERE test, which drops that joined row from the count.
	/// </summary>
	public IReadOnlyArray<IScriptRecord> SelectScripts(ITransaction txn, MediaType scriptMediaType, CancellationToken token = default)
	{
		switch (scriptMediaType)
		{
			case MediaType.MediaScript:
			case MediaType.DesignationScript:
			case MediaType.TimelineScript:
				try
				{
					// Selects every L1Media field under the scripts alias, except Children, which
					// becomes the scene count. The field order therefore follows AllFieldNames.
					var scriptColumns = DataContext.RecordSources.L1Media.FieldInfo.AllFieldNames.Select(n =>
						(n == nameof(IScriptRecord.Children) ? " count(scenes.AutoId) Children" : "scripts." + n)).ToArray();

					// Scenes are the L2Media rows of the script type's child media type, joined to
					// their script through L1Id.
					var childMediaType = scriptMediaType.GetChildMediaType();
					var sql = $"""
					           SELECT
					             {string.Join(",", scriptColumns)}
					           FROM 
					             L1Media scripts
					             LEFT OUTER JOIN (
					               SELECT
					                 AutoId,
					                 L1Id,
					                               CAST(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) AS INTEGER) att_l1id,
					                        CAST(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), 0,
					                              instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.')) AS INTEGER) att_l2id,
					                 CAST(substr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1),
					                              instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
					                       instr(substr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1),
					                              instr(substr(SourceId || '.0.0.0', instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) AS INTEGER) att_l3id,
					                 0 att_l4id
					               FROM 
					                 L2Media
					               WHERE MediaType = {(int)childMediaType}
					             ) scenes ON scripts.AutoId = scenes.L1Id
					             LEFT OUTER JOIN 
					               L1Media l1 ON l1.AutoId = scenes.att_l1id
					             LEFT OUTER JOIN
					               L2Media l2 ON l1.AutoId = l2.L1Id AND scenes.att_l2id = l2.AutoId
					             LEFT OUTER JOIN
					               L3Media l3 ON l2.AutoId = l3.L2Id AND scenes.att_l3id = l3.AutoId
					           WHERE
					             scripts.MediaType = {(int)scriptMediaType}
					             AND scripts.Flags <> {(int)MediaFlags.DevelopmentOnly}
					             AND (
					               scenes.AutoId IS NULL
					               OR scenes.att_l2id = coalesce(l2.AutoId, 0) AND scenes.att_l3id = coalesce(l3.AutoId, 0)
					             )
					           GROUP BY scripts.AutoId
					           """;

					// Scripts whose Flags value equals exactly DevelopmentOnly are excluded by the
					// query. The remaining rows are read through TryGetScript.
					var scripts = new List<IScriptRecord>();
					SelectValue(txn, sql, TryGetScript, scripts, token);

					return ReadOnlyArray.AsReadOnlyArray(scripts);
				}
				catch (Exception ex)
				{
					HandleError(ex, null, txn.IsRetryAllowed);
					throw;
				}
		}

		// Reached only for media types that are not one of the three script types.
		return ReadOnlyArray<IScriptRecord>.Empty;
	}

	/// <summary>
	/// Parses a notebook's Name, up to three dotted levels, into media ids, for notebooks whose
	/// Flags equal 1. A row survives only when each nonzero level id matches an existing row. For
	/// example, "7.0.0" resolves to the L1 item 7 alone, with zero L2 and L3 keys.
	/// </summary>
	private IReadOnlyArray<MediaDatabaseKey> SelectNotebookAttachmentIds(
		ITransaction txn, IReadOnlyArray<int> notebookKeys, CancellationToken token = default)
	{
		var ids = new List<MediaDatabaseKey>();
		foreach (var keys in notebookKeys.Batch(MaxInArgumentCount))
		{
			// The integer keys are joined directly into the IN list, one list per batch.
			var whereClause = string.Join(",", keys);

			var sql = $"""
				    SELECT DISTINCT
				      l1.MediaType l1Type,
				      l1.AutoId l1id,
				      coalesce(l2.AutoId, 0) l2id,
				      coalesce(l3.AutoId, 0) l3id,
				      0 l4id,
				      l1.Id l1Barcode,
				      coalesce(l2.BarcodeId, 0) l2Barcode,
				      coalesce(l3.BarcodeId, 0) l3Barcode,
				      0 l4Barcode
				    FROM (
				      SELECT
				                      cast(substr(Name || '.0.0.0', 0, instr(Name || '.0.0.0', '.')) as integer) l1id,
				               cast(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), 0,
				                     instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.')) as integer) l2id,
				        cast(substr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
				                     instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), 0,
				              instr(substr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1),
				                     instr(substr(Name || '.0.0.0',    instr(Name || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
				        0 l4id
				      FROM
				        Notebooks
				      WHERE
				        Flags = 1
				        AND AutoId IN ({whereClause})
				    ) n
				    INNER JOIN
				      L1Media l1 ON l1.AutoId = n.l1id
				    LEFT OUTER JOIN
				      L2Media l2 ON l1.AutoId = l2.L1Id AND n.l2id = l2.AutoId
				    LEFT OUTER JOIN
				      L3Media l3 ON l2.AutoId = l3.L2Id AND n.l3id = l3.AutoId
				    WHERE
				      n.l2id = coalesce(l2.AutoId, 0)
				      AND n.l3id = coalesce(l3.AutoId, 0)
				    ORDER BY
				      l1id, l2id, l3id, l4id
				    """;

			SelectValue(txn, sql, TryGetMediaDatabaseKey, ids, token);
		}

		// DISTINCT removes duplicates only within one batch's query, so the merged list is sorted
		// and deduped across batches.
		ids.Sort();
		ids.Dedupe();
		return ReadOnlyArray.AsReadOnlyArray(ids);
	}

	/// <summary>
	/// Does the same three-level parse as the notebook lookup, but on L4Media SourceId for the
	/// given link ids. The result is again keyed at L1 to L3, with L4 always 0.
	/// </summary>
	private IReadOnlyArray<MediaDatabaseKey> SelectLinkAttachmentIds(
		ITransaction txn, IReadOnlyArray<int> linkKeys, CancellationToken token = default)
	{
		var ids = new List<MediaDatabaseKey>();
		foreach (var keys in linkKeys.Batch(MaxInArgumentCount))
		{
			var whereClause = string.Join(",", keys);

			var sql = $"""
				    SELECT DISTINCT
				      l1.MediaType l1Type,
				      l1.AutoId l1id,
				      coalesce(l2.AutoId, 0) l2id,
				      coalesce(l3.AutoId, 0) l3id,
				      0 l4id,
				      l1.Id l1Barcode,
				      coalesce(l2.BarcodeId, 0) l2Barcode,
				      coalesce(l3.BarcodeId, 0) l3Barcode,
				      0 l4Barcode
				    FROM (
				      SELECT
				                      cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
				               cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0,
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
				        cast(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
				              instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
				        0 l4id
				      FROM
				        L4Media
				      WHERE
				        AutoId IN ({whereClause})
				    ) links
				    INNER JOIN
				      L1Media l1 ON l1.AutoId = links.l1id
				    LEFT OUTER JOIN
				      L2Media l2 ON l1.AutoId = l2.L1Id AND links.l2id = l2.AutoId
				    LEFT OUTER JOIN
				      L3Media l3 ON l2.AutoId = l3.L2Id AND links.l3id = l3.AutoId
				    WHERE
				      links.l2id = coalesce(l2.AutoId, 0)
				      AND links.l3id = coalesce(l3.AutoId, 0)
				    ORDER BY
				      l1id, l2id, l3id, l4id
				    """;

			SelectValue(txn, sql, TryGetMediaDatabaseKey, ids, token);
		}

		// Links from different batches can point at the same media, hence the final sort and
		// dedupe.
		ids.Sort();
		ids.Dedupe();
		return ReadOnlyArray.AsReadOnlyArray(ids);
	}

	/// <summary>
	/// Resolves scene SourceIds for clip, camera and prototype L2 rows matched by the
	/// script-or-scene where clause. Batches that yield no clause are skipped.
	/// </summary>
	private IReadOnlyArray<MediaDatabaseKey> SelectSceneAttachmentIds(
		ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
	{
		var ids = new List<MediaDatabaseKey>();
		foreach (var args in scriptOrSceneIds.Batch(MaxInArgumentCount))
		{
			if (!TryGetWhereClauseForScriptOrScene("l1Id", "AutoId", args,
				    out var whereClause)) continue;

			var sql = $"""
				    SELECT DISTINCT
				      l1.MediaType l1Type,
				      l1.AutoId l1id,
				      coalesce(l2.AutoId, 0) l2id,
				      coalesce(l3.AutoId, 0) l3id,
				      0 l4id,
				      l1.Id l1Barcode,
				      coalesce(l2.BarcodeId, 0) l2Barcode,
				      coalesce(l3.BarcodeId, 0) l3Barcode,
				      0 l4Barcode
				    FROM (
				      SELECT
				                      cast(substr(SourceId || '.0.0.0', 0, instr(SourceId || '.0.0.0', '.')) as integer) l1id,
				               cast(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), 0,
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.')) as integer) l2id,
				        cast(substr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), 0,
				              instr(substr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1),
				                     instr(substr(SourceId || '.0.0.0',    instr(SourceId || '.0.0.0', '.') + 1), '.') + 1), '.')) as integer) l3id,
				        0 l4id
				      FROM
				        L2Media
				      WHERE
				        MediaType IN ({(int)MediaType.VideoClip},{(int)MediaType.Camera},{(int)MediaType.Prototype})
				        AND ({whereClause})
				    ) s
				    INNER JOIN
				      L1Media l1 ON l1.AutoId = s.l1id
				    LEFT OUTER JOIN
				      L2Media l2 ON l1.AutoId = l2.L1Id AND s.l2id = l2.AutoId
				    LEFT OUTER JOIN
				      L3Media l3 ON l2.AutoId = l3.L2Id AND s.l3id = l3.AutoId
				    WHERE
				      s.l2id = coalesce(l2.AutoId, 0)
				      AND s.l3id = coalesce(l3.AutoId, 0)
				    ORDER BY
				      l1id, l2id, l3id, l4id
				    """;

			SelectValue(txn, sql, TryGetMediaDatabaseKey, ids, token);
		}

		// Several scenes may reference the same media key, and batches are merged, so the results
		// are sorted and deduped before returning.
		ids.Sort();
		ids.Dedupe();
		return ReadOnlyArray.AsReadOnlyArray(ids);
	}
}
