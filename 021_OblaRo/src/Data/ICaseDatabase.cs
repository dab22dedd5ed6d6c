/*
 * Extends IFileDatabase with the case store's queries, writes and maintenance. Query and write
 * methods take an ITransaction and an optional CancellationToken, so the caller can share one
 * transaction across several calls. The maintenance methods take no transaction and report through
 * an IExecutionStatus instead. Most inputs and outputs are IReadOnlyArray batches of DatabaseId or
 * int keys, so one call covers many records.
 */
using System;
using System.Collections.Generic;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Threading;
using OblaRo.Settings;
using OblaRo.Reporting;
using OblaRo.Collections;
using OblaRo.Services;
using System.Threading;

namespace OblaRo.Data
{
    public interface ICaseDatabase :
        IFileDatabase
    {
        /// <summary>
        /// The two overloads differ in input and output: one searches by options and returns search
        /// results, and the other resolves int ids within one record source to DatabaseId keys.
        /// </summary>
        IReadOnlyArray<RecordSearchResult> SelectIds(ITransaction txn, IRecordSearchOptions options, CancellationToken token = default);
        IReadOnlyArray<DatabaseId> SelectIds(ITransaction txn, IRecordSource source, IReadOnlyArray<int> ids, CancellationToken token = default);

        /// <summary>
        /// Loads full records for DatabaseId keys, such as those returned by SelectIds.
        /// </summary>
        IReadOnlyArray<IRecord> Select(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);

        IReadOnlyArray<MediaDatabaseKey> SelectAttachmentIds(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);

        IReadOnlyArray<DatabaseId> SelectDescendantIds(ITransaction transaction, IRecordSource source, IReadOnlyArray<int> keys, CancellationToken token = default);

        /// <summary>
        /// includeAttachmentDescendants defaults to false, so callers pass true to widen the match
        /// to attachment descendants, as the name states.
        /// </summary>
        IReadOnlyArray<DatabaseId> SelectIdsHavingAttachment(ITransaction transaction, IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default);

        IReadOnlyArray<DatabaseId> SelectDepoDescendantIdsByScene(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default);
        IReadOnlyArray<DatabaseId> SelectAnnotationRecordIdsBySharedL1Id(ITransaction transaction, IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default);

        /// <summary>
        /// Returns one TimeSpan for the whole key set, not one per key.
        /// </summary>
        TimeSpan SelectDuration(ITransaction txn, IReadOnlyArray<DatabaseId> keys, CancellationToken token = default);
        IReadOnlyArray<IDesignationSummary> SelectDesignationSummaries(ITransaction txn, IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default);
        IReadOnlyArray<ISegmentSummary> SelectSegmentSummaries(ITransaction txn, IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);
        IReadOnlyArray<string> SelectPaths(ITransaction txn, IReadOnlyArray<DatabaseId> ids, ICasePaths casePaths, CancellationToken token = default);
        /// <summary>
        /// The result is a Dictionary keyed by DatabaseId with int values, not an IReadOnlyArray
        /// like most other queries here.
        /// </summary>
        Dictionary<DatabaseId, int> SelectSceneIdsByHighlighterId(ITransaction txn, IReadOnlyArray<int> highlighterIds, CancellationToken token = default);

        Dictionary<MediaType, int> SelectDescendantCounts(ITransaction txn, MediaType l1MediaType, IReadOnlyArray<int> keys, CancellationToken token = default);

        /// <summary>
        /// Takes int parent primary keys of one record source and returns an IReadOnlyArray of
        /// ints.
        /// </summary>
        IReadOnlyArray<int> UpdateChildCounts(ITransaction txn, IRecordSource source, IReadOnlyArray<int> parentPrimaryKeys, CancellationToken token = default);

        int DeleteWhere(ITransaction txn, IRecordSource source, IRecordFilter filter, CancellationToken token = default);

        IReadOnlyArray<DatabaseId> SelectNotebookKeys(ITransaction txn, IReadOnlyArray<int> ids, CancellationToken token = default);
        IReadOnlyArray<Notebook> SelectNotebooksWithAttachments(ITransaction txn, Notebook parent = default, CancellationToken token = default);
        IReadOnlyArray<ISceneRecord> SelectScenesWithAttachments(ITransaction txn, IScriptRecord parent, CancellationToken token = default);
        IReadOnlyArray<IScriptRecord> SelectScripts(ITransaction txn, MediaType scriptMediaType, CancellationToken token = default);

        void AddTable(RecordSourceLocation location);
        void RecreateIndices(IReadOnlyArray<RecordSourceLocation> sources, IExecutionStatus status);
        /// <summary>
        /// level is a DatabaseHealthCheckLevel, where Default equals QuickCheck and Full equals
        /// RecordCounts; results at None list no tables.
        /// </summary>
        DatabaseHealthInfo CheckHealth(DatabaseHealthCheckLevel level, bool silent, IExecutionStatus status);
        void EnsureSearchIndex(bool rebuild, IExecutionStatus status);
        /// <summary>
        /// ReplaySearchLog returns a bool. IsSearchReplayDue and IsSearchLogWaiting are the related
        /// checks, and only the latter runs inside a transaction.
        /// </summary>
        bool ReplaySearchLog(IExecutionStatus status);
        bool IsSearchReplayDue { get; }
        bool IsSearchLogWaiting(ITransaction txn);
        DatabaseHealthInfo CheckCanOpen();
        void ReleaseFileHandles();
        /// <summary>
        /// The threshold is nullable, so callers may pass null.
        /// </summary>
        void PurgeCaseActivity(DateTime? threshold, IExecutionStatus status);

        IRecordSources RecordSources { get; }
    }
}
