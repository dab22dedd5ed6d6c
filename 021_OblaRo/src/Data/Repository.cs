/*
 * Case-scoped repository that opens read and read-write transaction contexts over two transaction
 * queues. It also polls the case database's change table on a timer, so other parts of the app
 * hear about records that other users inserted, updated or deleted. StartTransactionQueue must run
 * first: it starts both queues, hooks the retry and stall handlers, sets the change watermark to
 * the newest existing change id and only then enables the poll timer. StopTransactionQueue undoes
 * these steps. Each poll reads change rows past the watermark plus any ids the watermark tracks as
 * missing, drops the current user's own rows, loads the affected records through Propagate and
 * sends activity, record-change and notification messages. Availability is kept in interlocked
 * flags shared by every open, the poll, the queues' error handler and CheckAvailability, with a
 * grace period before an outage is announced.
 */
using System.Collections.Concurrent;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IRepository))]
public class Repository : CaseScopedService, IRepository
{
    public Repository(
        ICaseDatabase database,
        User user,
        ICaseContextSource caseContext,
        IRecordSources sources,
        IWorkList workList,
        IChangeMessenger messenger,
        IDataContext dataContext,
        Lazy<IOblaRoContext> oblaRoContext)
        : base(caseContext, oblaRoContext)
    {
        Sources = sources;
        Database = database;
        DataContext = dataContext;
        User = user;
        DataMessenger = messenger;

        // Writes and search log replays run through CommandOp, reads through QueryOp, and
        // Propagate through ChangesOp, each on its own dispatcher.
        CommandOp = new CaseScopedOperation(
            "Database command",
            TaskDispatcher.CurrentThread,
            workList);

        QueryOp = new WorkOperation(
            "Database query",
            TaskDispatcher.Default,
            workList);

        ChangesOp = new CaseScopedOperation(
            "Reconcile changes",
            TaskDispatcher.LongRunning,
            workList);

        // Kept in sync with the current settings. The timer never overlaps itself, because each poll disables it
        // until the poll is finished.
        _updateTimer = new System.Timers.Timer();
        // Interval and Enabled keep their defaults here; StartTransactionQueue sets the interval
        // from settings and enables the timer only after the watermark has been set.
        _updateTimer.Elapsed += HandleUpdateIntervalElapsed;
        _updateTimer.AutoReset = true;
    }

    #region Fields

    /// <summary>
    /// Default retry limit for busy work; a DatabaseCommitBusyException supplies its own limit
    /// instead (see GetMaxRetries).
    /// </summary>
    public const int BusyRetryCount = 30;
    /// <summary>
    /// The backoff is linear: retry n waits BusyRetryWait * (n + 1), so the first retry waits 100
    /// ms and the 30th waits 3000 ms, about 46.5 s in total across all 30.
    /// </summary>
    public const int BusyRetryWait = 100; // wait in milliseconds: subsequent wait times are multiples of this

    /// <summary>
    /// Time of the last poll that ran to the end; a gap longer than the change retention makes the
    /// next poll check whether rows past the watermark were purged.
    /// </summary>
    private DateTime _lastPollUtc;
    /// <summary>
    /// 0 or 1; PollForChanges swaps in 1 so that only one poll body runs at a time.
    /// </summary>
    private int _pollBusy;
    /// <summary>
    /// 1 once an outage has been announced or a CaseUnavailableMessage has arrived; ReportAvailable
    /// swaps it back to 0 and announces recovery exactly once.
    /// </summary>
    private int _isUnavailable;
    /// <summary>
    /// 1 after a poll read failure was logged, so a run of failures logs a single warning and the
    /// first good poll logs a single recovery line.
    /// </summary>
    private int _isPollUnreadable;
    private readonly System.Timers.Timer _updateTimer;
    /// <summary>
    /// UTC ticks of the first unavailable sighting not yet confirmed; 0 means no grace clock is
    /// running.
    /// </summary>
    private long _unconfirmedSightingTicks;
    private int _isSearchReplayQueued;
    /// <summary>
    /// Holds the highest change id handled so far and the ids below it that were not yet seen; it
    /// is built with MissingChangeRetention.
    /// </summary>
    private readonly ChangeWatermark _changeWatermark = new(MissingChangeRetention);

    // How long the case must keep being reported unavailable, with no open succeeding in between, before the case
    // is declared unavailable.
    internal TimeSpan UnconfirmedOutageGrace { get; set; } = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan MissingChangeRetention = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Wait between search replay attempts; with four attempts there are at most three pauses, 1.2
    /// s in all.
    /// </summary>
    internal static readonly TimeSpan SearchReplayPause = TimeSpan.FromMilliseconds(400);

    #endregion

    #region RepositoryOperation

    protected CaseScopedOperation CommandOp { get; }
    protected CaseScopedOperation ChangesOp { get; }
    protected WorkOperation QueryOp { get; }

    /// <summary>
    /// Reads may overlap one another, while the write queue below runs one transaction at a time.
    /// </summary>
    internal TransactionQueue ReadTransactions { get; } = new TransactionQueue(
        allowConcurrentTransactions: true);

    internal TransactionQueue WriteTransactions { get; } = new TransactionQueue(
        allowConcurrentTransactions: false);

    #endregion

    #region Setup

    public async Task StartTransactionQueue()
    {
        // Both queues must be running before OpenRead below, because every open goes through one
        // of them.
        await Task.WhenAll([ReadTransactions.Start(), WriteTransactions.Start()]).ConfigureAwait(false);
        OblaRoContext.AppSettings.Database.PropertyChanged += DatabaseSettings_PropertyChanged;
        // Sets the interval before the timer is enabled, and again whenever a database setting
        // changes.
        RefreshChangePollingInterval();

        // The retry handlers come before the first read, so a busy case is retried from the start.
        ReadTransactions.WorkErrored += Work_Errored;
        WriteTransactions.WorkErrored += Work_Errored;

        // Changes already in the database are not reported again
        var repo = await OpenRead().ConfigureAwait(false);
        try
        {
            // Descending by key with one row, so the result holds the newest change id.
            var latest = new RecordRange
            {
                Order = RecordOrder.ByPrimaryKey(Sources.Changes, isDescending: true),
                MaxCount = 1
            };
            var latestIds = await repo.SelectPrimaryKeys<RecordSourceChange>(latest).ConfigureAwait(false);
            // An empty change table gives the default key, so every change written later counts as
            // new.
            _changeWatermark.Reset(latestIds.LastOrDefault());
            _lastPollUtc = DateTime.UtcNow;

            WriteTransactions.Stalled += WriteTransactions_Stalled;

            AppMessenger.Register<CaseUnavailableMessage>(this, HandleCaseUnavailableMessage);
            // Enabled last, so the first tick already sees the watermark and all handlers in
            // place.
            _updateTimer.Enabled = true;
        }
        finally
        {
            repo?.Dispose();
        }
    }

    /// <summary>
    /// Unhooks the handlers first so no retry, stall or unavailable message is handled while the
    /// queues wind down.
    /// </summary>
    public async Task StopTransactionQueue()
    {
        ReadTransactions.WorkErrored -= Work_Errored;
        WriteTransactions.WorkErrored -= Work_Errored;
        WriteTransactions.Stalled -= WriteTransactions_Stalled;
        AppMessenger.Unregister<CaseUnavailableMessage>(this);
        OblaRoContext.AppSettings.Database.PropertyChanged -= DatabaseSettings_PropertyChanged;

        try
        {
            // A poll still running re-enables the timer in its finally block; it catches the
            // ObjectDisposedException this dispose then causes.
            _updateTimer.Enabled = false;
            _updateTimer.Dispose();
        }
        catch (ObjectDisposedException)
        {
            // The timer is already gone.
        }

        // The queues stop after the timer, so a poll started before the stop can still finish its
        // open.
        await Task.WhenAll([ReadTransactions.Stop(), WriteTransactions.Stop()]).ConfigureAwait(false);
        // Unregistering comes last, after no poll can send record changes any more.
        DataMessenger.UnregisterAll();
    }

    protected IRecordSources Sources { get; }
    protected IDataContext DataContext { get;}
    protected ICaseDatabase Database  { get; }

    public IMessenger AppMessenger => OblaRoContext.AppMessenger;
    public IChangeMessenger DataMessenger { get; }

    public User User { get; }

    #endregion

    #region RecordSource

    /// <summary>
    /// These lookups forward straight to the shared IRecordSources and add no checks or caching of
    /// their own.
    /// </summary>
    public IRecordSource<TRecord> GetSource<TRecord>()
        where TRecord : class, IRecord =>
        Sources.GetSource<TRecord>();

    public IRecordSource GetSource(Type type) => Sources.GetSource(type);
    public IRecordSource GetSource(MediaType mediaType) => Sources.GetSource(mediaType);
    public IRecordSource GetSource(RecordSourceLocation location) => Sources.GetSource(location);
    public IRecordSource GetSource(IRecord record) => Sources.GetSource(record);

    public IChildSource GetChildSource(IRecordSource source) => Sources.GetChildSource(source);
    public IChildSource GetChildSource(IParentRecord parent) => Sources.GetChildSource(parent);
    public IChildSource GetChildSource(IParentRecord parent, out IRecordFilter childFilter) =>
        Sources.GetChildSource(parent, out childFilter);

    public IRecordSource GetParentSource(IChildRecord child) => Sources.GetParentSource(child);

    /// <summary>
    /// Each call builds a new source bound to this DataContext; the code here does not add it to
    /// Sources.
    /// </summary>
    public RecordSource<TRecord> CreateRecordSource<TRecord>(string locationName)
        where TRecord : class, IRecord =>
        new(locationName, DataContext);

    public TRecord CreateRecord<TRecord>()
        where TRecord : class, IRecord =>
        DataContext.CreateRecord<TRecord>();

    public IMediaRecord CreateRecord(MediaType mediaType) => DataContext.CreateRecord(mediaType);

    #endregion

    #region Transaction Queue

    public Task<IRepositoryReadContext> OpenRead(CancellationToken token = default)
        => OpenRead(RepositoryOpenOptions.None, token);

    public Task<IRepositoryReadContext> OpenRead(bool disallowRetries, CancellationToken token = default)
        => OpenRead(disallowRetries ? RepositoryOpenOptions.DisallowRetries : RepositoryOpenOptions.None, token);

    /// <summary>
    /// Builds a read context on QueryOp and the concurrent read queue; the transaction is not begun
    /// until BeginTransaction is awaited.
    /// </summary>
    public async Task<IRepositoryReadContext> OpenRead(
        RepositoryOpenOptions options,
        CancellationToken token = default)
    {
        var repo = new RepositoryReadOnlyContext(QueryOp, ReadTransactions, this);
        try
        {
            await repo.BeginTransaction(options, token).ConfigureAwait(false);
            // A successful open stops any running grace clock and, if the case was marked
            // unavailable, announces that it is back.
            ReportAvailable();
            return repo;
        }
        catch
        {
            // A failed or cancelled open would otherwise orphan the connection.
            repo.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Unlike OpenRead it always opens with no options, and it joins the one-at-a-time write queue.
    /// </summary>
    public async Task<IRepositoryReadWriteContext> OpenReadWrite(CancellationToken token = default)
    {
        var repo = new RepositoryReadWriteContext(CommandOp, WriteTransactions, this);
        try
        {
            await repo.BeginTransaction(RepositoryOpenOptions.None, token)
                .ConfigureAwait(false);
            ReportAvailable();
            return repo;
        }
        catch
        {
            repo.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Groups the change rows by record source, loads the inserted and updated records in batched
    /// primary-key queries, builds delete keys from the rows alone and hands everything to one
    /// notifier. It returns every loaded record, which GetMessage uses for its caption.
    /// </summary>
    protected async Task<IReadOnlyArray<IRecord>> Propagate(
        IReadOnlyArray<RecordSourceChange> changes,
        IRepositoryReadContext repo,
        IExecutionStatus status)
    {
        var changeRecords = new List<IRecord>();

        var notifier = new RecordChangeNotifier(DataMessenger, AppMessenger);

        // Named readChanges, but it holds the insert rows; their records must be read back before
        // they can be reported.
        var readChanges = changes.Where(v => v.Operation == RecordSourceOperation.Insert);
        var updateChanges = changes.Where(v => v.Operation == RecordSourceOperation.Update);
        var deleteChanges = changes.Where(v => v.Operation == RecordSourceOperation.Delete);

        // Estimate how much status each record change will report
        var changesBySource = readChanges
            .Concat(updateChanges)
            .GroupBy(c => Sources.GetSource(c.Source))
            .ToDictionary();

        var deletesBySource = deleteChanges
            .GroupBy(c => Sources.GetSource(c.Source))
            .ToDictionary();

        // Each source advances progress by an equal share; for example, three sources with inserts
        // or updates plus one with deletes give 0.25 each.
        var percentComplete = 1.0f / (changesBySource.Keys.Count + deletesBySource.Keys.Count);

        // Query for inserts and updates. Batch in increments of 1,000 id
        foreach (var entry in changesBySource)
        {
            status.ThrowIfCancellationRequested();

            var source = entry.Key;

            var insertIdRanges = entry.Value
                .Where(c => c.Operation == RecordSourceOperation.Insert)
                .Select(c => c.IdRange)
                .ToReadOnly();

            var updateIdRanges = entry.Value
                .Where(c => c.Operation == RecordSourceOperation.Update)
                .Select(c => c.IdRange)
                .ToReadOnly();

            // Rows covering a single id are picked by range length alone, whether they are inserts
            // or updates; the split into inserts and updates is made later from the loaded
            // records.
            var singleColumn1Ids = entry.Value
                .Where(c => c.IdRange.Length == 1)
                .Select(c => c.IdRange.Begin)
                .ToReadOnly()
                ;

            var ranges = entry.Value
                .Where(c => c.IdRange.Length > 1)
                .Select(c => c.IdRange)
                .ToReadOnly();

            var records = new List<IRecord>();

            // Get changed records; required for inserts and updates

            // Get singles in a single query
            if (singleColumn1Ids.Count > 0)
            {
                // At most 1000 keys per IN filter; for example, 2500 single ids take three queries
                // of 1000, 1000 and 500 keys.
                foreach (var batch in singleColumn1Ids.Batch(1000))
                {
                    var range = new RecordRange(new PrimaryKeyInFilter(batch));
                    var batched = await repo.Select(source, range).ConfigureAwait(false);
                    records.AddRange(batched);
                }
            }

            // Get the ranges in as few queries as possible
            if (ranges.Count > 0)
            {
                // Each batch of up to 1000 ranges becomes one OR-combined query of key-range
                // filters.
                foreach (var batch in ranges.Batch(1000))
                {
                    var rangeFilter = new RecordFilterList(RecordFilterCombineMethod.Or);
                    foreach (var range in batch)
                        rangeFilter.Add(new PrimaryKeyRangeFilter(range.Begin, range.End));

                    var batched = await repo.Select(source, new RecordRange(rangeFilter)).ConfigureAwait(false);
                    records.AddRange(batched);
                }
            }

            // Fire record change messages for each record in the change set

            // Note that a single change may include many records. We filter out the records that aren't actually in
            // the change set, which selects to a much smaller number.

            var insertedRecords = records.Where(r => insertIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly();
            // A record whose key lies in both an insert range and an update range is reported in
            // both lists.
            notifier.AddInserts(source, insertedRecords);

            var updatedRecords = records.Where(r => updateIdRanges.Any(i => i.Contains(r.PrimaryKey))).ToReadOnly();
            notifier.AddUpdates(source, updatedRecords);

            changeRecords.AddRange(records);

            status.PercentComplete += percentComplete;
        }

        // Deleted records can no longer be read, so their keys are rebuilt from each row's IdRange
        // and grouped by parent.
        foreach  (var entry in deletesBySource)
        {
            status.ThrowIfCancellationRequested();

            var source = entry.Key;

            // We can infer the primary keys of the records that were deleted from the change rows. Group them by the 
            // parent id.

            // Find the primary key of each parent id

            var parentType = (source as IChildSource)?.ParentType;
            var parentSource = Sources.GetSource(parentType);

            var parentDatabaseIds = ReadOnlyArray<DatabaseId>.Empty;

            // Parent ids of zero or below mean the row has no parent, so they are left out of the
            // lookup.
            if (parentSource is not null)
            {
                var parentIds = entry.Value
                    .Select(c => c.ParentId)
                    .Where(i => i > 0)
                    .ToReadOnly();

                parentDatabaseIds = await repo.FindDatabaseIds(parentSource, parentIds)
                    .ConfigureAwait(false);
            }

            var idsByParent = new Dictionary<RecordKey, IReadOnlyArray<RecordKey>>();

            var grouped = entry.Value
                .GroupBy(c => c.ParentId);

            foreach (var group in grouped)
            {
                // Groups with no positive parent id, or whose source has no parent source, are all
                // gathered under RecordKey.Empty.
                var parentId = (group.Key > 0 && parentSource is not null)
                    ? RecordKey.Create(parentSource.RecordType, group.Key)
                    : RecordKey.Empty;

                var ids = group.SelectMany(c => RecordKey.CreateEach(source.RecordType, c.IdRange))
                    .ToReadOnly();

                // Several groups, such as parent ids 0 and -1, can map to RecordKey.Empty, so
                // their key lists are joined rather than added twice.
                if (idsByParent.TryGetValue(parentId, out var id))
                {
                    idsByParent[parentId] = id.Concat(ids).ToReadOnly();
                    continue;
                }

                idsByParent.Add(parentId, ids);
            }

            notifier.AddDeletes(source, idsByParent, parentDatabaseIds);
        }

        // Fire the record changes without waiting for them
        _ = notifier.Notify().HandleFaulted();
        status.PercentComplete = 1.0f;
        return changeRecords.AsReadOnlyArray();
    }

    protected async Task PollForChanges()
    {
        // A tick that arrives while a poll is still running returns at once instead of waiting.
        if (Interlocked.Exchange(ref _pollBusy, 1) != 0) return;

        try
        {
            await PollForChangesInternal().ConfigureAwait(false);
        }
        finally
        {
            // Cleared in the finally block, so a failed poll cannot block all later ones.
            Interlocked.Exchange(ref _pollBusy, 0);
        }
    }

    private async Task PollForChangesInternal()
    {
        try
        {
            // A disabled timer means the repository is stopped or not started yet; disabling it
            // here keeps later ticks away until this poll ends.
            if (!_updateTimer.Enabled) return;
            _updateTimer.Enabled = false;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        CaseScopedExecutionToken? changeToken = null;
        try
        {
            // Hold the case for the whole poll.
            if (!CaseContext.TryHold(out var caseContext)) return;

            using (caseContext)
            {
                var newRows = ReadOnlyArray<RecordSourceChange>.Empty;
                var recoveredRows = ReadOnlyArray<RecordSourceChange>.Empty;
                var changes = ReadOnlyArray<RecordSourceChange>.Empty;

                var users = ReadOnlyArray<User>.Empty;
                var records = ReadOnlyArray<IRecord>.Empty;
                var purged = false;
                var isSearchLogWaiting = false;

                // Opened with DisallowRetries; a busy case surfaces as a DatabaseBusyException,
                // which is caught below, and the poll waits for the next tick.
                IRepositoryReadContext repo = await OpenRead(RepositoryOpenOptions.DisallowRetries)
                    .ConfigureAwait(false);

                using (repo)
                {
                    ReportAvailable();
                    // Only noted here; the replay starts after this read context is disposed.
                    if (repo is RepositoryReadContextBase readContext &&
                        await readContext.IsSearchLogWaiting().ConfigureAwait(false))
                    {
                        isSearchLogWaiting = true;
                    }

                    // All change rows newer than the watermark, in ascending id order.
                    var range = new RecordRange(new PrimaryKeyInequalityFilter(
                        _changeWatermark.LastChangeId,
                        ComparisonOperator.GreaterThan))
                    {
                        Order = RecordOrder.ByPrimaryKey(Sources.Changes, isDescending: false)
                    };

                    newRows = await repo.Select<RecordSourceChange>(range).ConfigureAwait(false);

                    // After a gap longer than the change retention, the oldest remaining change id
                    // is read; ascending order with one row returns the oldest id, despite the
                    // variable's name.
                    if (DateTime.UtcNow - _lastPollUtc > Constants.CaseDatabaseChangesRetention)
                    {
                        var latestRange = new RecordRange
                        {
                            Order = RecordOrder.ByPrimaryKey(Sources.Changes, isDescending: false),
                            MaxCount = 1
                        };

                        var latestIds = await repo.SelectPrimaryKeys<RecordSourceChange>(latestRange).ConfigureAwait(false);
                        purged = ChangeWatermark.IsPurgedPast(_changeWatermark.LastChangeId, latestIds.FirstOrDefault());
                    }

                    // Ids the watermark still tracks as missing are read again in case their rows
                    // have since become visible.
                    if (_changeWatermark.HasMissingIds)
                    {
                        var missingRange = new RecordRange(new PrimaryKeyInFilter(_changeWatermark.MissingIds));
                        recoveredRows = await repo.Select<RecordSourceChange>(missingRange).ConfigureAwait(false);
                    }

                    // The current user's own changes are dropped so that only other users' work is
                    // reported; the result is ordered by change id.
                    changes = newRows
                        .Select(v => v)
                        .Concat(recoveredRows)
                        .Where(c => c.ChangedBy != User.AutoId)
                        .OrderBy(c => c.AutoId)
                        .ToReadOnly();

                    if (changes.Count > 0)
                    {
                        // Users are loaded only for their names in the summary message.
                        var otherUserIds = changes
                            .Select(c => c.ChangedBy)
                            .Distinct()
                            .ToArray();

                        var userRange = new RecordRange(new PrimaryKeyInFilter(otherUserIds));
                        users = await repo.Select<User>(userRange).ConfigureAwait(false);

                        var activities = new List<RecordSourceActivity>();
                        // Changes are in id order and grouping keeps that order, so Last gives
                        // each user's most recent activity.
                        foreach (var user in changes.GroupBy(c => c.ChangedBy))
                            activities.Add(user.Last().Activity);

                        AppMessenger.Send(new UserActivityMessage(activities.AsReadOnlyArray()));

                        // A new token for each poll, disposed in the finally block below whether
                        // or not Propagate succeeds.
                        changeToken = ChangesOp.CreateToken(caseContext);
                        records = await changeToken.Run(
                                s => Propagate(changes, repo, s.ToRange(0.75f)))
                            .ConfigureAwait(false);
                    }
                }

                // Started after the read context is released; the replay opens its own write context.
                if (isSearchLogWaiting)
                    ReplaySearchLogSoon();

                if (purged)
                {
                    // Change rows past the watermark are gone; move the watermark forward and tell the user.
                    var watermark = Math.Max(newRows.Count > 0 ? newRows.Max(c => (int?)c.AutoId) ?? 0 : 0,
                        _changeWatermark.LastChangeId);
                    _changeWatermark.Reset(watermark);

                    Log.Warning("Change rows past this instance's watermark were purged while it was not " +
                        "polling; in-memory records may be missing interim changes.",
                        LogAspect.Database);

                    AppMessenger.Notify(
                        "This case was modified while this device was away, and some updates could not be retrieved. Close and reopen the case to see them.");
                }
                else
                {
                    // Advanced with all rows read, including the user's own changes, so those rows
                    // are not fetched again even though they were not reported.
                    _changeWatermark.Advance(
                        newRows.Select(c => c.AutoId).ToArray(),
                        recoveredRows.Select(c => c.AutoId).ToArray());
                }

                // Only reached on the success path; a failed poll leaves the time unchanged, so
                // the purge check still covers the whole gap.
                _lastPollUtc = DateTime.UtcNow;

                if (Interlocked.Exchange(ref _isPollUnreadable, 0) != 0)
                {
                    Log.Info("The change poll can read the case again.", LogAspect.Database);
                }

                if (changes.Count > 0)
                {
                    // One summary message per poll, however many sources or users are involved.
                    AppMessenger.Notify(GetMessage(changes, records, users));
                }
            }
        }
        catch (DatabaseBusyException)
        {
            // Showing the busy message on every busy poll interval is spammy
            return;
        }
        catch (DatabaseUnavailableException unavailable)
        {
            // Subject to the grace period, so a single failed poll does not announce an outage.
            ReportUnavailable(unavailable);
            return;
        }
        catch (Exception ex) when (IsPollReadFailure(ex))
        {
            // Only the change from readable to unreadable logs a warning.
            if (Interlocked.Exchange(ref _isPollUnreadable, 1) == 0)
            {
                Log.Warning(
                    "The change poll could not read the case; it will keep trying.",
                    LogAspect.Database,
                    ex.ToString());
            }

            return;
        }
        finally
        {
            changeToken?.Dispose();

            try
            {
                // Re-enabling restarts the timer's countdown, so the next poll comes a full
                // interval after this one ends.
                _updateTimer.Enabled = true;
            }
            catch (ObjectDisposedException)
            {
                // A stop may have disposed the timer while this poll was finishing.
            }
        }
    }

    /// <summary>
    /// The caption is the label of the first media record, or failing that, of the first notebook
    /// that does not require an attachment.
    /// </summary>
    protected static string GetMessage(
        IReadOnlyArray<RecordSourceChange> changes,
        IReadOnlyArray<IRecord> records,
        IReadOnlyArray<User> users)
    {
        var firstRecordCaption = records
            .OfType<IMediaRecord>()
            .FirstOrDefault()?.GetLabel()
            ?? records
                .OfType<Notebook>()
                .Where(n => !n.IsAttachmentRequired)
                .FirstOrDefault()?.GetLabel();

        return GetMessage(changes, firstRecordCaption, users);
    }

    protected static string GetMessage(
        IReadOnlyArray<RecordSourceChange> changes,
        string? firstRecordCaption,
        IReadOnlyArray<User> users)
    {
        // The ranges are inclusive: rows for ids 5 to 7 and 10 to 10 count 3 + 1 = 4 changes.
        var changeCount = changes.Sum(c => c.EndId - c.BeginId + 1);

        // A specific verb is used only when every row has the same operation; mixed operations
        // keep the generic wording.
        var firstVerb = changes.SelectDistinctToArray(c => c.Operation).Length == 1
            ? changes.SelectDistinctToArray(c => c.Operation).Single()
            : (RecordSourceOperation?)null;

        // Humanizer's ToQuantity gives, for example, "made 4 changes" or "made 1 change".
        string verb = "made "
            + "change".ToQuantity(changeCount);

        if (firstVerb is not null)
        {
            switch (firstVerb)
            {
                case RecordSourceOperation.Delete:
                    verb = "deleted";
                    // Deleted records were never loaded, so a delete-only message counts items
                    // instead of naming one.
                    firstRecordCaption = null;
                    break;

                case RecordSourceOperation.Insert:
                    verb = "added";
                    break;

                default:
                    verb = "changed";
                    break;
            }

            if (string.IsNullOrEmpty(firstRecordCaption))
            {
                verb += " " + "item".ToQuantity(changeCount);
            }
            else
            {
                verb += " '" + firstRecordCaption + "'";

                // For example, inserts with caption 'Photo A' and a count of 3 give "added 'Photo
                // A' and 2 other items".
                if (changeCount == 2)
                {
                    verb += " and 1 other item";
                }
                else if (changeCount > 2)
                {
                    verb += $" and {changeCount - 1} other items";
                }
            }
        }

        // More than one loaded user gives "Other people …"; none loaded gives, for example,
        // "Someone deleted 2 items."
        return users.Count > 1
            ? "Other people " + verb + "."
            : (users.FirstOrDefault()?.Name ?? "Someone") + " " + verb + ".";
    }

    /// <summary>
    /// These errors mean the case exists but could not be read; the poll and CheckAvailability
    /// treat them apart from unavailability.
    /// </summary>
    internal static bool IsPollReadFailure(Exception error) =>
        error is DatabaseReadException or IOException;

    /// <summary>
    /// This handler only logs; the stalled transaction is left as it is.
    /// </summary>
    private void WriteTransactions_Stalled(object? sender, TransactionQueueStalledEventArgs e)
    {
        Log.Warning(
            $"A write transaction (id {e.BlockingTransactionId}) has held the database write queue for " +
            $"{e.StallDuration.TotalSeconds:N0} seconds with {e.PendingCount} operation(s) waiting. " +
            "If this persists, a repository write context was opened and never disposed.",
            LogAspect.Database);
    }

    /// <summary>
    /// Unavailability reporting and the retry decision are independent, so one error can do both.
    /// </summary>
    private void Work_Errored(object? sender, WorkErrorEventArgs e)
    {
        if (e.Error is DatabaseUnavailableException unavailable)
            ReportUnavailable(unavailable);

        // TryGetRetry sets the delay from the retry count; for example, a RetryCount of 2 gives
        // 300 ms.
        if (TryGetRetry(e.Error, e.RetryCount, out var retryDelay))
        {
            e.RetryDelay = retryDelay;
            e.Retry = true;

            AppMessenger.Send(new CaseDatabaseBusyMessage());
            // The cast holds because TryGetRetry only returns true for a DatabaseException.
            Log.Warning(
                $"Database work failed with a busy case; retrying in {retryDelay.TotalMilliseconds:N0} ms " +
                $"({e.RetryCount + 1} of {GetMaxRetries((DatabaseException) e.Error)}). " +
                DescribeCause(e.Error),
                LogAspect.Database);
        }
    }

    // Called from failed transaction queue work, the change poll and availability checks.
    internal void ReportUnavailable(DatabaseUnavailableException cause)
    {
        // Fast path that avoids starting a grace clock once the outage has already been announced.
        if (Volatile.Read(ref _isUnavailable) != 0) return;

        // A cause that already had its grace period is trusted; other sightings must outlast the grace period,
        // and any successful open calls them off.
        if (!cause.HadGracePeriod && !IsSightingConfirmed()) return;
        // The swap lets only one of several concurrent callers log the outage and send the
        // message.
        if (Interlocked.Exchange(ref _isUnavailable, 1) != 0) return;

        // The sync provider, when known, is named in the log to help tell a synced-folder problem
        // apart.
        var syncScope = cause.SyncProvider is null ? string.Empty : $" (in a folder synced by {cause.SyncProvider})";
        Log.Warning(
            $"The case can no longer be found ({cause.Reason}): {cause.DatabasePath}{syncScope}. " +
            $"The change poll will keep looking for it.",
            LogAspect.Database,
            cause.ToString());

        AppMessenger.Send(new CaseUnavailableMessage(cause));
    }

    // True once the first unconfirmed sighting is older than the grace period; the first sighting starts the clock.
    private bool IsSightingConfirmed()
    {
        var now = DateTime.UtcNow.Ticks;
        // CompareExchange sets the start only while it is 0, so concurrent first sightings share
        // one start time.
        var started = Interlocked.CompareExchange(ref _unconfirmedSightingTicks, now, comparand: 0);
        if (started == 0)
        {
            Log.Info(
                "A background read could not find the case folder; waiting for a second look before saying so.",
                LogAspect.Database);
            return false;
        }

        // With the 10 s default, a first sighting at t=0 returns false, another at t=4 s returns
        // false, and one at t=12 s returns true; only ReportAvailable resets the clock.
        return now - started >= UnconfirmedOutageGrace.Ticks;
    }

    internal void ReportAvailable()
    {
        // Every successful open clears the grace clock, even when the case was never marked
        // unavailable.
        Interlocked.Exchange(ref _unconfirmedSightingTicks, 0);
        if (Interlocked.Exchange(ref _isUnavailable, 0) == 0) return;

        Log.Info("The case can be found again.", LogAspect.Database);
        AppMessenger.Send(new CaseAvailableMessage());
    }

    private void HandleCaseUnavailableMessage(object sender, CaseUnavailableMessage message)
    {
        // Sets the flag without logging or sending, so this instance does not announce the same
        // outage again.
        Interlocked.Exchange(ref _isUnavailable, 1);
    }

    public async Task<bool> CheckAvailability()
    {
        try
        {
            // DisallowRetries keeps a busy case from going into the retry backoff; the context is
            // opened only to probe and is disposed at once.
            var repo = await OpenRead(RepositoryOpenOptions.DisallowRetries | RepositoryOpenOptions.Speculative)
                .ConfigureAwait(false);
            repo.Dispose();
            ReportAvailable();
            return true;
        }
        catch (DatabaseUnavailableException unavailable)
        {
            ReportUnavailable(unavailable);
            return false;
        }
        catch (DatabaseBusyException)
        {
            // A busy case is in use by another session. An existence check still tells a moved or removed case
            // apart from one a concurrent session holds.
            var gone = DatabaseUnavailableException.TryCreate(Database.Path, DataContext.FileManager);
            if (gone is not null)
            {
                ReportUnavailable(gone);
                return false;
            }

            ReportAvailable();
            return true;
        }
        catch (Exception ex) when (IsPollReadFailure(ex))
        {
            // The case exists but could not be read; report it without treating the case as unavailable.
            Log.Warning(
                "The case was found but could not be read.",
                LogAspect.Database,
                ex.ToString());
            // Returns false but leaves the availability flags as they were.
            return false;
        }
    }

    /// <summary>
    /// Lists the exception chain from outermost to innermost, for example "DatabaseException: x
    /// &lt;- IOException: y".
    /// </summary>
    internal static string DescribeCause(Exception error)
    {
        var causes = new List<string>();
        for (var cause = error; cause is not null; cause = cause.InnerException)
            causes.Add($"{cause.GetType().Name}: {cause.Message}");

        return string.Join(" <- ", causes);
    }

    internal static bool TryGetRetry(Exception error, int retryCount, out TimeSpan delay)
    {
        delay = TimeSpan.Zero;
        var exception = error as DatabaseException;
        // Anything other than a DatabaseException, or one with CanRetry false, is never retried.
        if (exception is not {CanRetry: true})
            return false;

        // retryCount counts earlier retries, so 0 is the first failure and a limit of 30 allows 30
        // retries.
        if (retryCount >= GetMaxRetries(exception))
            return false;

        delay = TimeSpan.FromMilliseconds(BusyRetryWait * (retryCount + 1));
        return true;
    }

    internal static int GetMaxRetries(DatabaseException? error)
    {
        return error is DatabaseCommitBusyException busyError ?
            busyError.MaxRetries :
            BusyRetryCount;
    }

    #endregion

    #region Search log

    internal const int SearchReplayAttempts = 4;

    public bool HasPendingWriteTransactions => PendingWriteTransactionCount > 0;
    public int PendingWriteTransactionCount => WriteTransactions.Count;

    private void DatabaseSettings_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        RefreshChangePollingInterval();
    }

    /// <summary>
    /// The setting is capped at int.MaxValue milliseconds because System.Timers.Timer rejects
    /// larger intervals.
    /// </summary>
    private void RefreshChangePollingInterval()
    {
        _updateTimer.Interval = Math.Min(
            int.MaxValue,
            OblaRoContext.AppSettings.Database.ChangePollingInterval.TotalMilliseconds);
    }

    private void HandleUpdateIntervalElapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        // Fire and forget; PollForChanges itself guards against overlapping runs.
        _ = PollForChanges().HandleFaulted();
    }

    internal void ReplaySearchLogSoon()
    {
        // Only one replay is queued at a time.
        if (Interlocked.Exchange(ref _isSearchReplayQueued, 1) != 0) return;

        // The flag is cleared only in ReplaySearchLog's finally block, so requests made while a
        // replay is queued or running are dropped.
        _ = Task.Run(ReplaySearchLog).HandleFaulted();
    }

    internal async Task ReplaySearchLog()
    {
        try
        {
            for (var attempt = 0; attempt < SearchReplayAttempts; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(SearchReplayPause).ConfigureAwait(false);

                try
                {
                    // A new context for each attempt, disposed before the pause so the write queue
                    // is free in between.
                    using var repo = new RepositoryReadWriteContext(CommandOp, WriteTransactions, this);
                    // DisallowRetries sends a busy case to the catch below rather than into the
                    // queue's backoff.
                    await repo.BeginTransaction(RepositoryOpenOptions.DisallowRetries).ConfigureAwait(false);
                    // Committing a write transaction takes the logged search changes into the
                    // index (SqliteCaseDatabase.CommitTransaction).
                    await repo.CommitChanges().ConfigureAwait(false);
                    return;
                }
                catch (DatabaseBusyException)
                {
                    // Try again after a pause.
                }
                catch (Exception ex) when (ex is DatabaseException or CaseNotAvailableException)
                {
                    // The case moved away or failed outright; give up.
                    return;
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref _isSearchReplayQueued, 0);
        }
    }

    #endregion

    /// <summary>
    /// Base for the read and write contexts; as a nested class it exposes the owner's protected
    /// dependencies and the search replay request to them.
    /// </summary>
    internal class RepositoryContextInternal : Disposable
    {
        public RepositoryContextInternal(Repository owner)
        {
            Owner = owner;
        }

        private Repository Owner { get; }

        protected void RequestSearchLogReplay() => Owner.ReplaySearchLogSoon();

        protected IChangeMessenger DataMessenger => Owner.DataMessenger;
        protected IMessenger AppMessenger => Owner.AppMessenger;
        protected IDataContext DataContext => Owner.DataContext;
        protected ICaseContextSource CaseContext => Owner.CaseContext;
        protected ICaseDatabase Database => Owner.Database;
        protected IRecordSources Sources => Owner.Sources;
        protected User User => Owner.User;
    }
}
