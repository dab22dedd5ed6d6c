/*
 * Runs the reads of a repository context, each query as one unit of work through Run against
 * Database and the context's Transaction. Lookups of record sources are forwarded to Sources, and
 * record creation to DataContext. A typed Select takes a range, fills in any missing filter or
 * order with the source's defaults, and reads the rows. It then rereads lower-level media that
 * came back without their parent, and finally attaches each record's attachments, limits and
 * transcripts. The lazily built MediaFinder searches through the typed Select of the four media
 * levels, so its results are loaded the same way.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// The reads of a repository context: each query runs as work of the context's transaction
/// against the case database.
/// </summary>
internal abstract class RepositoryReadContextBase : RepositoryContext, IRepositoryReadContext
{
    /// <summary>
    /// Built on first use by a Find call; the four method groups convert to RecordFinderSource
    /// delegates bound to this instance, so each finder search reads through Select&lt;TRecord&gt;
    /// and gets ancestors and associated records loaded.
    /// </summary>
    private readonly Lazy<MediaFinder> _finder;

    protected RepositoryReadContextBase(DatabaseAccess access, WorkOperationBase operation, TransactionQueue transactions, Repository owner)
        : base(access, operation, transactions, owner)
    {
        // The lambda delays building the finder, so contexts that never search never create it.
        _finder = new(() => new MediaFinder(Select<IL1Media>, Select<IL2Media>, Select<IL3Media>, Select<IL4Media>));
    }

    #region IRecordSourceProvider, IRecordFactory

    /// <summary>
    /// These lookups forward to Sources and run no query.
    /// </summary>
    public IRecordSource<TRecord> GetSource<TRecord>() where TRecord : class, IRecord => Sources.GetSource<TRecord>();

    public IRecordSource GetSource(Type type) => Sources.GetSource(type);

    public IRecordSource GetSource(RecordSourceLocation location) => Sources.GetSource(location);

    public IRecordSource GetSource(MediaType mediaType) => Sources.GetSource(mediaType);

    public IRecordSource GetSource(IRecord record) => Sources.GetSource(record);

    public IChildSource GetChildSource(IRecordSource source) => Sources.GetChildSource(source);

    public IChildSource GetChildSource(IParentRecord parent) => Sources.GetChildSource(parent);

    /// <summary>
    /// childFilter is the filter that restricts the child source to this parent's children;
    /// GetChildCount and SelectChildrenInternal combine it into their queries.
    /// </summary>
    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter) => Sources.GetChildSource(parent, out childFilter);

    public IRecordSource GetParentSource(IChildRecord child) => Sources.GetParentSource(child);

    public TRecord CreateRecord<TRecord>() where TRecord : class, IRecord => DataContext.CreateRecord<TRecord>();

    public IMediaRecord CreateRecord(MediaType mediaType) => DataContext.CreateRecord(mediaType);

    #endregion

    #region IFindMedia

    /// <summary>
    /// Each search forwards to the one shared finder, with the same options and token.
    /// </summary>
    public Task<IReadOnlyArray<IMediaRecord>> Find(string query, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.Find(query, options, token);

    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.FindByMediaId(mediaId, options, token);

    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.FindByMediaId(mediaIds, options, token);

    public Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.FindByName(name, options, token);

    public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.FindByBatesNumber(batesNumber, options, token);

    public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default)
        => _finder.Value.FindByBatesNumber(batesNumbers, options, token);

    #endregion

    #region Find

    public async Task<bool> Exists(IRecord record)
    {
        // A phantom record is reported missing without querying the database.
        if (record.IsPhantom)
            return false;

        var source = GetSource(record);
        // Exists when at least one row of the record's source matches its primary key.
        return await Count(source, new PrimaryKeyFilter(record.PrimaryKey)).ConfigureAwait(false) > 0;
    }

    public async Task<IReadOnlyArray<IRecord>> FindRecords(IReadOnlyArray<DatabaseId> databaseIds, CancellationToken token = default)
    {
        // One query reads the records for all ids, and a second pass loads their attachments,
        // limits and transcripts; their ancestors are not reread here.
        var records = await Run(s => Database.Select(Transaction, databaseIds, s.CancellationToken), token).ConfigureAwait(false);
        await LoadAssociatedRecords(records).ConfigureAwait(false);
        return records;
    }

    public Task<IReadOnlyArray<IRecord>> FindRecords(IRecordSearchOptions options, CancellationToken token = default)
        => Run(s =>
        {
            var results = Database.SelectIds(Transaction, options, s.CancellationToken);
            // A search can yield several hits for one media record; Distinct keeps each media id
            // once, so each record is read once. Unlike the id overload, this one does not load
            // associated records.
            var ids = results.Select(r => r.MediaDatabaseId).Distinct().ToReadOnly();
            return Database.Select(Transaction, ids, s.CancellationToken);
        }, token);

    public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIds(IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token = default)
        => Run(s => Database.SelectIds(Transaction, source, primaryKeys, s.CancellationToken), token);

    /// <summary>
    /// The four parts of the summary are read inside one unit of work of the transaction.
    /// </summary>
    public Task<IMediaSummary> FindMediaSummary(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
        => Run<IMediaSummary>(s => new MediaSummary
        {
            Segments = Database.SelectSegmentSummaries(Transaction, ids, s.CancellationToken),
            Designations = Database.SelectDesignationSummaries(Transaction, ids, s.CancellationToken),
            LinkedMedia = Database.SelectAttachmentIds(Transaction, ids, s.CancellationToken),
            TotalDuration = Database.SelectDuration(Transaction, ids, s.CancellationToken),
        }, token);

    public Task<IReadOnlyArray<MediaDatabaseKey>> FindAttachmentDatabaseIds(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
        => Run(s => Database.SelectAttachmentIds(Transaction, ids, s.CancellationToken), token);

    /// <summary>
    /// Empty ids are skipped, and the rest are grouped by the record source of their type, so each
    /// source gets one query with all its primary keys. For example, two L2 ids and one L3 id make
    /// two queries, whose results are concatenated.
    /// </summary>
    public Task<IReadOnlyArray<DatabaseId>> FindDescendantDatabaseIds(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default)
        => Run(s => ancestorIds
            .Where(i => !i.IsEmpty)
            .GroupBy(i => GetSource(i.RecordType))
            .SelectMany(g => Database.SelectDescendantIds(Transaction, g.Key, g.Select(i => i.PrimaryKey).ToReadOnly(), s.CancellationToken))
            .ToReadOnly(), token);

    public Task<IReadOnlyArray<DatabaseId>> FindDatabaseIdsHavingAttachments(IReadOnlyArray<DatabaseId> attachmentIds, bool includeAttachmentDescendants = false, CancellationToken token = default)
        => Run(s => Database.SelectIdsHavingAttachment(Transaction, attachmentIds, includeAttachmentDescendants, s.CancellationToken), token);

    public Task<IReadOnlyArray<DatabaseId>> FindOwnedAttachmentDatabaseIdsByScene(IReadOnlyArray<DatabaseId> scriptOrSceneIds, CancellationToken token = default)
        => Run(s => Database.SelectDepoDescendantIdsByScene(Transaction, scriptOrSceneIds, s.CancellationToken), token);

    public Task<IReadOnlyArray<DatabaseId>> FindTreatmentPrimaryKeysBySharedTreatmentAncestor(IReadOnlyArray<DatabaseId> ancestorIds, CancellationToken token = default)
        => Run(s => Database.SelectAnnotationRecordIdsBySharedL1Id(Transaction, ancestorIds, s.CancellationToken), token);

    /// <summary>
    /// Without a status, the cancellation token of Run's own status is used; no token is passed to
    /// Run.
    /// </summary>
    public Task<IReadOnlyArray<Notebook>> FindNotebooks(Notebook parent, IExecutionStatus? status = null)
        => Run(s => Database.SelectNotebooksWithAttachments(Transaction, parent, (status ?? s).CancellationToken));

    public Task<Dictionary<DatabaseId, int>> FindSceneIdsByHighlighter(IReadOnlyArray<int> highlighterIds, CancellationToken token = default)
        => Run(s => Database.SelectSceneIdsByHighlighterId(Transaction, highlighterIds, s.CancellationToken), token);

    public Task<IReadOnlyArray<IScriptRecord>> FindScripts(MediaType scriptMediaType, IExecutionStatus? status = null)
        => Run(s => Database.SelectScripts(Transaction, scriptMediaType, (status ?? s).CancellationToken));

    public Task<IReadOnlyArray<ISceneRecord>> FindScenes(IScriptRecord parent, IExecutionStatus? status = null)
        => Run(s => Database.SelectScenesWithAttachments(Transaction, parent, (status ?? s).CancellationToken));

    public async Task<IReadOnlyArray<string>> FindPaths(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default)
    {
        // When the case context can't be held, an empty result is returned and no query runs.
        if (!CaseContext.TryHold(out var caseContext))
            return ReadOnlyArray<string>.Empty;

        // The hold lasts until the awaited query finishes, so the case paths stay available while
        // the paths are built.
        using (caseContext)
        {
            var paths = caseContext.CasePaths;
            return await Run(s => Database.SelectPaths(Transaction, ids, paths, s.CancellationToken), token).ConfigureAwait(false);
        }
    }

    public async Task<IReadOnlyArray<IRecordWithAttachment>> FindRecordsHavingAttachment(IReadOnlyList<DatabaseId> attachmentIds, bool includeDescendants = false)
    {
        // First the ids of records having the attachments are found, then those records are read
        // with their associated records; records that don't carry an attachment are dropped.
        var ids = await FindDatabaseIdsHavingAttachments(attachmentIds.ToReadOnly(), includeDescendants).ConfigureAwait(false);
        var records = await FindRecords(ids).ConfigureAwait(false);
        return records.OfType<IRecordWithAttachment>().ToReadOnly();
    }

    /// <summary>
    /// True when page changes wait in the search log to be taken into the search index.
    /// </summary>
    public Task<bool> IsSearchLogWaiting() => Run(_ => Database.IsSearchLogWaiting(Transaction));

    #endregion

    #region Load

    /// <summary>
    /// Loads what the records and their ancestors show or are timed by: the attachments of scenes, links
    /// and notebooks, the limits of segments, designations and clips, and the transcripts of depositions.
    /// </summary>
    public async Task LoadAssociatedRecords(IReadOnlyList<IRecord> records)
    {
        // A media notebook names its attachment by its key alone; the database gives the key's type.
        var notebooks = records.OfType<Notebook>().Where(n => n.Attachment is null && n.IsAttachmentRequired).ToReadOnly();
        // The attachment query runs only when some notebook still lacks a required attachment.
        var notebookAttachmentIds = notebooks.Count == 0 ? ReadOnlyArray<MediaDatabaseKey>.Empty
            : await FindAttachmentDatabaseIds(notebooks.Select(n => new DatabaseId(typeof(Notebook), n.AutoId)).ToReadOnly()).ConfigureAwait(false);
        // Picks records that have no attachment loaded yet and either name an attachment id or are
        // notebooks that require one.
        var withAttachment = records.OfType<IRecordWithAttachment>().Where(r => r.Attachment is null && (!r.AttachmentDatabaseId.IsEmpty || r is Notebook { IsAttachmentRequired: true })).ToReadOnly();
        if (withAttachment.Count > 0)
        {
            // Record ids and notebook keys are merged; empty ids and duplicates are dropped, so
            // one FindRecords call reads every attachment.
            var attachmentIds = withAttachment.Select(r => r.AttachmentDatabaseId).Concat(notebookAttachmentIds.Select(k => k.DatabaseId)).Where(i => !i.IsEmpty).Distinct().ToReadOnly();
            var attachments = (await FindRecords(attachmentIds).ConfigureAwait(false)).OfType<IMediaRecord>().ToReadOnly();
            foreach (var record in withAttachment)
            {
                // A notebook is matched by its Name against the attachment's database id text, and
                // every other record by AttachmentDatabaseId. A record with no match keeps a null
                // attachment.
                var attachment = attachments.FirstOrDefault(a => record is Notebook n ? a.DatabaseId.ToString() == n.Name : a.DatabaseId == record.AttachmentDatabaseId);
                if (attachment is not null)
                    record.Attachment = attachment;
            }
        }

        // Widens the set to each record and all its ancestors. Distinct makes a shared parent
        // count once; for example, two clips under one designation yield the designation and its
        // ancestors only once.
        records = records.SelectMany(r => Lineage(r)).Distinct().ToReadOnly();

        // Phantom records and records whose limit is already loaded are skipped.
        var withLimit = records.OfType<IHasLimit>().Where(r => r.Limit is null && !r.IsPhantom).ToReadOnly();
        if (withLimit.Count > 0)
        {
            // One query reads the limits of all L2 and L3 records, OR-ing an L2 id filter with an
            // L3 id filter.
            var limits = await Select(Sources.Limits, new RecordRange(new RecordFilterList(RecordFilterCombineMethod.Or,
                new L2IdInFilter(withLimit.OfType<IL2Media>().Select(r => r.AutoId).ToArray()),
                new L3IdInFilter(withLimit.OfType<IL3Media>().Select(r => r.AutoId).ToArray())))).ConfigureAwait(false);
            foreach (var limit in limits.OfType<Limit>())
            {
                // A limit with a positive L3Id belongs to the L3 record of that id; otherwise it
                // belongs to the L2 record named by L2Id.
                IHasLimit? owner = limit.L3Id > 0
                    ? withLimit.OfType<IL3Media>().FirstOrDefault(r => r.AutoId == limit.L3Id) as IHasLimit
                    : withLimit.OfType<IL2Media>().FirstOrDefault(r => r.AutoId == limit.L2Id) as IHasLimit;
                if (owner is not null)
                    owner.Limit = limit;
            }
        }

        // Transcripts are read only for non-phantom depositions that lack one, in one query
        // filtered by their L1 ids.
        var depositions = records.OfType<Deposition>().Where(r => r.Transcript is null && !r.IsPhantom).ToReadOnly();
        if (depositions.Count > 0)
        {
            var transcripts = await Select(Sources.Transcripts, new RecordRange(new L1IdInFilter(depositions.Select(d => d.AutoId).ToArray()))).ConfigureAwait(false);
            foreach (var transcript in transcripts.OfType<Transcript>())
            {
                var deposition = depositions.FirstOrDefault(d => d.AutoId == transcript.L1Id);
                if (deposition is not null)
                    deposition.Transcript = transcript;
            }
        }
    }

    /// <summary>
    /// Yields the record first, then each parent in turn. It stops at the first record that has no
    /// parent or is not a child record.
    /// </summary>
    private static IEnumerable<IRecord> Lineage(IRecord record)
    {
        for (IRecord? r = record; r is not null; r = (r as IChildRecord)?.Parent)
            yield return r;
    }

    /// <summary>
    /// Loads the children of each parent, in display order, into its child list.
    /// </summary>
    public async Task LoadChildren(IReadOnlyList<IParentRecord> records, CancellationToken token = default)
    {
        // Parents are loaded one after another, and cancellation is checked before each one.
        foreach (var parent in records)
        {
            token.ThrowIfCancellationRequested();
            // Phantom parents are skipped and their child lists are left untouched.
            if (parent.IsPhantom)
                continue;

            // The children are read in display order, by SelectChildren's default.
            var children = await SelectChildren(parent).ConfigureAwait(false);
            // The children's associated records are loaded before the children are linked to the
            // parent and placed in its child list, which SetItems replaces as a whole.
            await LoadAssociatedRecords(children).ConfigureAwait(false);
            foreach (var child in children)
                child.Parent = parent;
            ((IIndexedList)parent.Children).SetItems(children, token);
        }
    }

    /// <summary>
    /// Loads the children of each parent and of their children, down to the last level.
    /// </summary>
    public async Task LoadDescendants(IReadOnlyList<IParentRecord> records, bool includeAttachmentDescendants, CancellationToken token = default)
    {
        // Loads one level for all records, then recurses on the next level's parents.
        await LoadChildren(records, token).ConfigureAwait(false);
        var next = records.SelectMany(r => r.Children.ReadOnly.OfType<IParentRecord>()).ToList();

        // With attachment descendants, attachments of the children that are themselves parents are
        // walked too; LoadChildren has already loaded these attachments through
        // LoadAssociatedRecords.
        if (includeAttachmentDescendants)
        {
            next.AddRange(records
                .SelectMany(r => r.Children.ReadOnly.OfType<IRecordWithAttachment>())
                .Select(r => r.Attachment)
                .OfType<IParentRecord>());
        }

        // The last level (a clip, a designation, a treatment) has no child source.
        next.RemoveAll(r => r is IParentMediaRecord m && m.MediaType.GetChildMediaType() == MediaType.None);
        // Recursion ends when no parents remain. Distinct keeps a parent reached twice, such as a
        // shared attachment, from being loaded twice.
        if (next.Count > 0)
            await LoadDescendants(next.Distinct().ToReadOnly(), includeAttachmentDescendants, token).ConfigureAwait(false);
    }

    #endregion

    #region Count

    /// <summary>
    /// The filter is passed unchanged; unlike Select, no default filter of the source is applied.
    /// </summary>
    public Task<int> Count(IRecordSource source, IRecordFilter? filter = null)
        => Run(s => Database.Count(Transaction, source, filter, s.CancellationToken));

    public Task<int> GetChildCount(IParentRecord parent)
    {
        // Counts only this parent's children by using the child filter the child source returns.
        var source = GetChildSource(parent, out var filter);
        return Count(source, filter);
    }

    /// <summary>
    /// Only L1 media are counted. They are grouped by media type so each group takes one query, and
    /// the caller's status supplies the cancellation token.
    /// </summary>
    public Task<IDictionary<MediaType, int>> CountDescendants(IReadOnlyArray<IRecord> records, IExecutionStatus status)
        => Run<IDictionary<MediaType, int>>(s =>
        {
            var counts = new Dictionary<MediaType, int>();
            foreach (var group in records.OfType<IL1Media>().GroupBy(r => r.MediaType))
            {
                var keys = group.Select(r => r.AutoId).ToReadOnly();
                // Counts of the same descendant type are summed across groups; for example, 3
                // segments from one group and 2 from another give 5.
                foreach (var (type, count) in Database.SelectDescendantCounts(Transaction, group.Key, keys, status.CancellationToken))
                    counts[type] = counts.GetValueOrDefault(type) + count;
            }
            return counts;
        });

    #endregion

    #region Select

    /// <summary>
    /// Records that aren't TRecord are dropped before LoadWhole; a null range reads the source with
    /// its default filter and order.
    /// </summary>
    public async Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
        => await LoadWhole((await Select(GetSource<TRecord>(), range ?? new RecordRange()).ConfigureAwait(false)).OfType<TRecord>().ToReadOnly()).ConfigureAwait(false);

    /// <summary>
    /// This overload reads through the status-taking Select, which does not fetch ancestors, so
    /// LoadWhole supplies them.
    /// </summary>
    public async Task<IReadOnlyArray<TRecord>> Select<TRecord>(IRecordRange range, IExecutionStatus status) where TRecord : class, IRecord
        => await LoadWhole((await Select(GetSource<TRecord>(), range, status).ConfigureAwait(false)).OfType<TRecord>().ToReadOnly()).ConfigureAwait(false);

    /// <summary>
    /// The records as the program's readers read them: media below L1 with their ancestors, all with their associated records.
    /// </summary>
    private async Task<IReadOnlyArray<TRecord>> LoadWhole<TRecord>(IReadOnlyArray<TRecord> records) where TRecord : class, IRecord
    {
        // Ancestors must be in place before associated records load, because LoadAssociatedRecords
        // also walks each record's lineage.
        records = await WithAncestors(GetSource<TRecord>(), records).ConfigureAwait(false);
        await LoadAssociatedRecords(records).ConfigureAwait(false);
        return records;
    }

    /// <summary>
    /// Media below L1 read without their parent are read again with their ancestors.
    /// </summary>
    private async Task<IReadOnlyArray<TRecord>> WithAncestors<TRecord>(IRecordSource source, IReadOnlyArray<TRecord> records) where TRecord : class, IRecord
    {
        // Orphans are media records that require a parent but were read without one; only their
        // primary keys are kept.
        var orphans = records.Where(r => r is IMediaRecord and IChildRecord { Parent: null, IsParentRequired: true }).Select(r => r.PrimaryKey).ToReadOnly();
        if (orphans.Count == 0)
            return records;

        // The orphans are reread by database id and indexed by primary key.
        var whole = (await FindRecords(await FindDatabaseIds(source, orphans).ConfigureAwait(false)).ConfigureAwait(false)).ToDictionary(r => r.PrimaryKey);
        // Original order is kept; a record not found again stays as it was read.
        return records.Select(r => whole.GetValueOrDefault(r.PrimaryKey) as TRecord ?? r).ToReadOnly();
    }

    /// <summary>
    /// The list's items are replaced by the loaded records.
    /// </summary>
    public async Task Select<TRecord>(RecordList<TRecord> results, IRecordRange? range = null) where TRecord : class, IRecord
        => results.SetItems(await Select<TRecord>(range).ConfigureAwait(false));

    /// <summary>
    /// Applies the defaults, reads, and rereads orphans with their ancestors; associated records
    /// are not loaded here.
    /// </summary>
    public async Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange? range)
        => await WithAncestors(source, await Run(s => Database.Select(Transaction, source, WithDefaults(source, range ?? new RecordRange()), s)).ConfigureAwait(false)).ConfigureAwait(false);

    /// <summary>
    /// The caller's status replaces Run's own, and neither ancestors nor associated records are
    /// loaded.
    /// </summary>
    public Task<IReadOnlyArray<IRecord>> Select(IRecordSource source, IRecordRange range, IExecutionStatus status)
        => Run(_ => Database.Select(Transaction, source, WithDefaults(source, range), status));

    /// <summary>
    /// The whole selection is read before the first record is yielded.
    /// </summary>
    public async IAsyncEnumerable<IRecord> SelectAsync(IRecordSource source, IRecordRange range, IExecutionStatus status)
    {
        foreach (var record in await Select(source, range, status).ConfigureAwait(false))
            yield return record;
    }

    public Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange range, IExecutionStatus status)
        => SelectChildrenInternal(parent, range, status);

    public Task<IReadOnlyArray<IChildRecord>> SelectChildren(IParentRecord parent, IRecordRange? range = null)
        => SelectChildrenInternal(parent, range, null);

    private async Task<IReadOnlyArray<IChildRecord>> SelectChildrenInternal(IParentRecord parent, IRecordRange? range, IExecutionStatus? status)
    {
        var source = GetChildSource(parent, out var childFilter);
        // The caller's range is cloned, so adding the child filter never changes it.
        var childRange = range?.Clone() ?? new RecordRange();
        // The parent's child filter is AND-ed with any caller filter, so a caller filter can
        // narrow the children but never reach beyond this parent.
        childRange.Filter = childRange.Filter is null ? childFilter : new RecordFilterList(RecordFilterCombineMethod.And, childFilter, childRange.Filter);
        childRange.Order ??= RecordOrder.ByDisplayOrder();

        // The caller holds the parent, so the children's ancestors are not read again.
        var records = await Run(s => Database.Select(Transaction, source, WithDefaults(source, childRange), status ?? s)).ConfigureAwait(false);
        // Rows that are not child records are dropped.
        return records.OfType<IChildRecord>().ToReadOnly();
    }

    public Task<IReadOnlyArray<int>> SelectPrimaryKeys<TRecord>(IRecordRange? range = null) where TRecord : class, IRecord
    {
        var source = GetSource<TRecord>();
        // Reads the primary key column keyed by itself and returns the keys; a null range passes
        // no filter.
        return Run(s => Database.SelectFieldByPrimaryKey<int>(Transaction, source, source.FieldInfo.PrimaryKeyField!.Name, range, s.CancellationToken)
            .Keys.ToReadOnly());
    }

    /// <summary>
    /// Maps each L1 media primary key to its ID column.
    /// </summary>
    public Task<Dictionary<int, string>> SelectRootMediaIdsByPrimaryKey(CancellationToken token = default)
        => Run(s => Database.SelectFieldByPrimaryKey<string>(Transaction, Sources.L1Media, "ID", null, s.CancellationToken), token);

    /// <summary>
    /// Maps the primary keys of L2 media whose Bates number is in the list to that Bates number.
    /// </summary>
    public Task<Dictionary<int, string>> SelectBatesNumbersByPrimaryKey(IReadOnlyArray<string> batesNumbers, CancellationToken token = default)
        => Run(s => Database.SelectFieldByPrimaryKey<string>(Transaction, Sources.L2Media, nameof(IL2Media.BatesNumber),
            new RecordRange(new BatesNumberInFilter(batesNumbers.ToArray())), s.CancellationToken), token);

    /// <summary>
    /// A range without a filter or order takes the source's default ones.
    /// </summary>
    private static IRecordRange WithDefaults(IRecordSource source, IRecordRange range)
    {
        // A range with both a filter and an order is used as given, without a copy.
        if (range.HasFilter && range.HasOrder)
            return range;

        // The clone keeps the caller's range unchanged. For example, a range with a filter but no
        // order gets a copy with the same filter and the source's default order.
        var result = range.Clone();
        result.Filter ??= source.GetDefaultFilter();
        result.Order ??= source.GetDefaultOrder();
        return result;
    }

    #endregion
}
