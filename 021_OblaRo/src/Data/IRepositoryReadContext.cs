/*
 * Read side of a repository session. It looks up records, database ids, paths, media summaries and
 * attachment relations, loads related records, counts records and selects records by range. Most
 * lookups take batches of DatabaseId or records and return read-only arrays. Calls take a
 * CancellationToken or an IExecutionStatus, and some take neither.
 */
namespace OblaRo.Data;

using OblaRo;
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

public interface IRepositoryReadContext :
    IFindMedia,
    IRepositoryContext
{
    /// <summary>
    /// Checks a single record, while the other lookups work on batches.
    /// </summary>
    Task<bool> Exists(IRecord record);

    /// <summary>
    /// Resolves records from database ids.
    /// </summary>
    Task<IReadOnlyArray<IRecord>> FindRecords(IReadOnlyArray<DatabaseId> databaseIds,
        CancellationToken token = default);

    /// <summary>
    /// Runs a search described by the options' query, match level, filters and result range.
    /// </summary>
    Task<IReadOnlyArray<IRecord>> FindRecords(
        IRecordSearchOptions options, 
        CancellationToken token = default);

    /// <summary>
    /// Maps primary keys within one source to database ids.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindDatabaseIds(IRecordSource source,
        IReadOnlyArray<int> primaryKeys, CancellationToken token = default);

    Task<IMediaSummary> FindMediaSummary(IReadOnlyArray<DatabaseId> ids,
        CancellationToken token = default);

    Task<IReadOnlyArray<MediaDatabaseKey>> FindAttachmentDatabaseIds(
        IReadOnlyArray<DatabaseId> ids, CancellationToken token = default);

    /// <summary>
    /// Returns the ids found under the given ancestors.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindDescendantDatabaseIds(IReadOnlyArray<DatabaseId> ancestorIds,
        CancellationToken token = default);

    /// <summary>
    /// includeAttachmentDescendants defaults to false.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindDatabaseIdsHavingAttachments(IReadOnlyArray<DatabaseId> attachmentIds,
        bool includeAttachmentDescendants = false,
        CancellationToken token = default);

    /// <summary>
    /// Finds the attachment that belongs to the scene that contains the specified script attachment. In other
    /// words, it finds the versions of the scene for the script.
    /// \param scriptOrSceneIds The database identifier of the script or scene.
    /// </summary>
    Task<IReadOnlyArray<DatabaseId>> FindOwnedAttachmentDatabaseIdsByScene(IReadOnlyArray<DatabaseId> scriptOrSceneIds,
        CancellationToken token = default);

    Task<IReadOnlyArray<DatabaseId>> FindTreatmentPrimaryKeysBySharedTreatmentAncestor(
        IReadOnlyArray<DatabaseId> ancestorIds,
        CancellationToken token = default);

    /// <summary>
    /// Takes an optional IExecutionStatus in place of a token, as FindScripts and FindScenes do.
    /// </summary>
    Task<IReadOnlyArray<Notebook>> FindNotebooks(Notebook parent,
        IExecutionStatus? status = null);

    /// <summary>
    /// Result pairs each DatabaseId with an int value.
    /// </summary>
    Task<Dictionary<DatabaseId, int>> FindSceneIdsByHighlighter(
        IReadOnlyArray<int> highlighterIds,
        CancellationToken token = default);

    Task<IReadOnlyArray<IScriptRecord>> FindScripts(MediaType scriptMediaType,
        IExecutionStatus? status = null);

    Task<IReadOnlyArray<ISceneRecord>> FindScenes(IScriptRecord parent,
        IExecutionStatus? status = null);

    Task<IReadOnlyArray<string>> FindPaths(IReadOnlyArray<DatabaseId> ids,
        CancellationToken token = default);

    Task<IReadOnlyArray<IRecordWithAttachment>> FindRecordsHavingAttachment(IReadOnlyList<DatabaseId> attachmentIds,
        bool includeDescendants = false);

    /// <summary>
    /// Returns no value, as do LoadChildren and LoadDescendants, unlike the Find and Select calls.
    /// </summary>
    Task LoadAssociatedRecords(IReadOnlyList<IRecord> records);

    Task LoadChildren(IReadOnlyList<IParentRecord> records,
        CancellationToken token = default);

    Task LoadDescendants(IReadOnlyList<IParentRecord> records, bool includeAttachmentDescendants,
        CancellationToken token = default);

    /// <summary>
    /// The filter is optional, and no token is taken.
    /// </summary>
    Task<int> Count(IRecordSource source, IRecordFilter? filter = null);

    Task<int> GetChildCount(IParentRecord parent);

    /// <summary>
    /// Groups counts by MediaType, and the status argument is required here.
    /// </summary>
    Task<IDictionary<MediaType, int>> CountDescendants(IReadOnlyArray<IRecord> records,
        IExecutionStatus status);

    /// <summary>
    /// These Select overloads pick the source from TRecord, while later overloads take an
    /// IRecordSource argument.
    /// </summary>
    Task<IReadOnlyArray<TRecord>> Select<TRecord>(
        IRecordRange? range = null)
        where TRecord : class, IRecord;

    Task<IReadOnlyArray<TRecord>> Select<TRecord>(
        IRecordRange range,
        IExecutionStatus status)
        where TRecord : class, IRecord;

    /// <summary>
    /// Fills the supplied RecordList instead of returning an array.
    /// </summary>
    Task Select<TRecord>(RecordList<TRecord> results,
        IRecordRange? range = null)
        where TRecord : class, IRecord;

    Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange range);

    Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange range,
        IExecutionStatus status);

    /// <summary>
    /// Streaming form of Select with a source, range and status, yielding records through an
    /// IAsyncEnumerable.
    /// </summary>
    IAsyncEnumerable<IRecord> SelectAsync(IRecordSource source, IRecordRange range,
        IExecutionStatus status);

    // Maintain the original signature because most callers are not prepared to use asynchronous enumerables
    // and conversion of an asynchronous enumerable to a list would be no more efficient than the original implementation.
    Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange range,
        IExecutionStatus status);

    /// <summary>
    /// The range is optional here, unlike the overload that takes a status.
    /// </summary>
    Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range = null);

    /// <summary>
    /// Returns int primary keys rather than records.
    /// </summary>
    Task<IReadOnlyArray<int>> SelectPrimaryKeys<TRecord>(
        IRecordRange? range = null)
        where TRecord : class, IRecord;

    /// <summary>
    /// Returns a dictionary keyed by int primary key with string values.
    /// </summary>
    Task<Dictionary<int, string>> SelectRootMediaIdsByPrimaryKey(
        CancellationToken token = default);

    /// <summary>
    /// Takes the Bates numbers to look up and returns them keyed by int primary key.
    /// </summary>
    Task<Dictionary<int, string>> SelectBatesNumbersByPrimaryKey(
        IReadOnlyArray<string> batesNumbers, CancellationToken token = default);
}
