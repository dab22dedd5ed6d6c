using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using OblaRo.Settings;

namespace OblaRo.Transcripts;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IProSyncQueueService))]
public class ProSyncQueueService : ServiceBase, IProSyncQueueService
{
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private readonly Func<Deposition, ICaseContext, IProSyncQueueItemViewModel> _itemFactory;
    private readonly object _gate = new();

    private ICaseContext _caseContext;
    private string _loadedCaseId;
    private Task _runTask;
    private ITranscriptSyncJob _currentJob;

    // External (Mercury) requests, keyed by item. These are one-shot: consumed when the
    // item starts; a second request for the same item is refused.
    private readonly Dictionary<IProSyncQueueItemViewModel, ExternalSyncRequest> _externalRequests = new();

    // Items created on behalf of external requests rather than explicit user action.
    private readonly HashSet<IProSyncQueueItemViewModel> _transientItems = new();

    private IProSyncQueueItemViewModel _runningItem;
    private bool _isRunning;
    private bool _isStopPending;
    private bool _stopAfterCurrent;
    private bool _externalOnlyRun;

    // Items the current run has already dispatched, so preemption never retries one.
    private readonly HashSet<IProSyncQueueItemViewModel> _attempted = new();

    // Items let into an external-only run by preemption; see PreemptIfReordered.
    private readonly HashSet<IProSyncQueueItemViewModel> _runOverrides = new();

    public ProSyncQueueService(
        Func<Deposition, ICaseContext, IProSyncQueueItemViewModel> itemFactory,
        ITranscriptSyncService syncService,
        Media.IMediaContext mediaContext,
        Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
    {
        _itemFactory = itemFactory;
        SyncService = syncService;
        MediaContext = mediaContext;

        OblaRoContext.AppMessenger.Register<CaseCloseRequestReceivedMessage>(this, HandleCaseCloseRequestReceived);
        OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosed);
    }

    public ObservableList<IProSyncQueueItemViewModel> Items { get; } = new();

    #region Loading

    public async Task EnsureLoaded()
    {
        var caseContext = GetCaseContext();
        if (caseContext == null)
            return;

        var caseId = caseContext.CaseProperties.Id;
        if (string.Equals(_loadedCaseId, caseId, StringComparison.Ordinal))
            return;

        await _loadLock.WaitAsync();
        try
        {
            // Re-check after acquiring the lock so a concurrent caller or a case
            // switch can't trigger a double load or a wipe of newly added items.
            if (string.Equals(_loadedCaseId, caseId, StringComparison.Ordinal))
                return;

            await RestoreQueue(caseContext, caseId);

            _loadedCaseId = caseId;
        }
        finally
        {
            _loadLock.Release();
        }
    }

    private async Task RestoreQueue(ICaseContext caseContext, string caseId)
    {
        var entries = ProSyncQueueStore.Read(OblaRoContext.Paths.ProSyncWorkFolder, caseId);
        if (entries.Count == 0)
            return;

        var depositionsByAutoId = TranscriptToolkit.Depositions.ToDictionary(d => d.AutoId);
        var dropped = 0;

        foreach (var entry in entries)
        {
            if (!depositionsByAutoId.TryGetValue(entry.DepositionAutoId, out var deposition))
            {
                dropped++;
                continue;
            }

            // Duplicate entries in the store are collapsed to a single item.
            if (FindItem(deposition) != null)
                continue;

            // persist is false because restoring what was just read doesn't need writing back.
            await AddItemCore(deposition, caseContext, persist: false);
        }

        // Entries whose deposition no longer exists are dropped, and the queue is written back
        // only when something was dropped.
        if (dropped > 0)
            SaveQueue();

        Log.Info($"ProSync Queue restored {Items.Count} item(s){(dropped > 0 ? $" ({dropped} no longer exist)" : "")}.");
    }

    private void SaveQueue()
    {
        var caseContext = _caseContext;
        if (caseContext == null)
            return;

        // A transient item (from an external request) shouldn't masquerade as the
        // operator's working set — it's an intermediate step of the external workflow.
        List<ProSyncQueueEntry> entries;
        lock (_gate)
        {
            entries = Items.ReadOnly
                .Where(i => !_transientItems.Contains(i))
                .Select(i => new ProSyncQueueEntry
                {
                    DepositionAutoId = i.Deposition.AutoId,
                    DepositionId = i.Deposition.Id
                })
                .ToList();
        }

        if (!ProSyncQueueStore.Write(OblaRoContext.Paths.ProSyncWorkFolder, caseContext.CaseProperties.Id, entries))
            Log.Warning("ProSync Queue could not be persisted; it will not survive an app restart.");
    }

    private ICaseContext GetCaseContext()
    {
        lock (_gate)
        {
            if (_caseContext != null)
                return _caseContext;
        }

        // The case hold is disposed once this returns; only the first context held per case is
        // cached, and HandleCaseClosed clears it.
        if (!OblaRoContext.Case.TryHold(out var contextHold))
            return null;

        using (contextHold)
        {
            lock (_gate)
            {
                _caseContext ??= contextHold;
                return _caseContext;
            }
        }
    }

    #endregion

    #region Queue Management

    public async Task<IProSyncQueueItemViewModel> AddDeposition(Deposition deposition)
    {
        await EnsureLoaded();

        if (FindItem(deposition) is { } existing)
            return existing;

        var caseContext = GetCaseContext();
        if (caseContext == null)
            return null;

        return await AddItemCore(deposition, caseContext, persist: true);
    }

    private async Task<IProSyncQueueItemViewModel> AddItemCore(Deposition deposition, ICaseContext caseContext, bool persist, bool transient = false)
    {
        var item = _itemFactory(deposition, caseContext);
        item.Changed += HandleItemChanged;
        item.MediaAdded += HandleItemMediaAdded;

        if (transient)
        {
            lock (_gate)
            {
                _transientItems.Add(item);
            }
        }

        // The item is listed before it loads. A load failure marks it failed but keeps it in the
        // queue.
        Items.Add(item);

        try
        {
            await item.Load();
        }
        catch (Exception ex)
        {
            Log.Handle(ex, suppressDialog: false);
            item.SetFailed(ex.Message);
        }

        if (persist)
            SaveQueue();

        return item;
    }

    public IProSyncQueueItemViewModel FindItem(Deposition deposition)
    {
        return Items.FirstOrDefault(i => i.Deposition.IsEquivalent(deposition));
    }

    public bool RemoveItem(IProSyncQueueItemViewModel item)
    {
        // The running item can't be removed, and the caller sees false.
        if (item == RunningItem)
            return false;
        if (!Items.Contains(item))
            return false;

        ExternalSyncRequest request;
        bool wasTransient;
        lock (_gate)
        {
            _externalRequests.Remove(item, out request);
            wasTransient = _transientItems.Remove(item);
        }

        // A transient item that is removed explicitly never gets synced — e.g. the
        // operator uses the context menu to remove it before the run reaches it — so the
        // waiting external caller hears about it rather than hanging forever.
        request?.Tcs.TrySetCanceled();

        item.Changed -= HandleItemChanged;
        item.MediaAdded -= HandleItemMediaAdded;
        Items.RemoveAll(item);

        // Transient items are never persisted, so removing one needs no save.
        if (!wasTransient)
            SaveQueue();

        return true;
    }

    public void MoveItemUp(IProSyncQueueItemViewModel item)
    {
        int index = Items.IndexOf(item);
        if (index <= 0)
            return;

        Items.ShiftItems(index.AsReadOnlyArrayOf(), -1);
        SaveQueue();
        PreemptIfReordered();
    }

    public void MoveItemDown(IProSyncQueueItemViewModel item)
    {
        int index = Items.IndexOf(item);
        if (index < 0 || index >= Items.Count - 1)
            return;

        Items.ShiftItems(index.AsReadOnlyArrayOf(), +1);
        SaveQueue();
        PreemptIfReordered();
    }

    private void HandleItemChanged(object sender, EventArgs e)
    {
        ItemChanged?.Invoke(sender, e);
    }

    private void HandleItemMediaAdded(object sender, EventArgs e)
    {
        ItemMediaAdded?.Invoke(sender, e);
    }

    #endregion

    #region External Requests (Mercury)

    public Task<ITranscriptSyncJob> EnqueueSync(Deposition deposition, Func<ITranscriptSyncJob> startJob)
    {
        var request = new ExternalSyncRequest(startJob);
        // Failures inside the core are routed to the returned task, which completes only when the
        // item's job starts, is cancelled or fails.
        _ = EnqueueSyncCore(deposition, request).HandleFaulted();
        return request.Tcs.Task;
    }

    private async Task EnqueueSyncCore(Deposition deposition, ExternalSyncRequest request)
    {
        try
        {
            await EnsureLoaded();

            var caseContext = GetCaseContext()
                ?? throw new CaseNotAvailableException();

            if (FindItem(deposition) is not { } item)
                item = await AddItemCore(deposition, caseContext, persist: false, transient: true);

            lock (_gate)
            {
                // Requests are one-shot per item. A second request for the same item faults its
                // own task and leaves the first request in place.
                if (_externalRequests.ContainsKey(item))
                    throw new InvalidOperationException("A sync is already queued for this transcript.");

                _externalRequests[item] = request;
            }

            MoveItemNextInLine(item);
            // The item is moved ahead first, so the run, or one already in progress, reaches it
            // next.
            await StartRun(externalOnly: true);
        }
        catch (Exception ex)
        {
            request.Tcs.TrySetException(ex);
        }
    }

    public bool TryGetPendingSync(Deposition deposition, out Task<ITranscriptSyncJob> jobTask)
    {
        lock (_gate)
        {
            foreach (var pending in _externalRequests)
            {
                if (pending.Key.Deposition.IsEquivalent(deposition))
                {
                    jobTask = pending.Value.Tcs.Task;
                    return true;
                }
            }
        }

        jobTask = null;
        return false;
    }

    public bool TryCancelPendingSync(Deposition deposition)
    {
        IProSyncQueueItemViewModel item = null;
        ExternalSyncRequest request = null;
        bool wasTransient;

        lock (_gate)
        {
            foreach (var pending in _externalRequests)
            {
                if (pending.Key.Deposition.IsEquivalent(deposition))
                {
                    item = pending.Key;
                    request = pending.Value;
                    break;
                }
            }

            if (item == null)
                return false;

            _externalRequests.Remove(item);
            wasTransient = _transientItems.Remove(item);
        }

        request.Tcs.TrySetCanceled();

        // An item the user already owned stays queued; only the external request is dropped.
        if (wasTransient)
        {
            item.Changed -= HandleItemChanged;
            item.MediaAdded -= HandleItemMediaAdded;
            Items.RemoveAll(item);
        }

        return true;
    }

    // These read or change the per-item request state under _gate.

    private bool HasPendingRequest(IProSyncQueueItemViewModel item)
    {
        lock (_gate)
        {
            return _externalRequests.ContainsKey(item);
        }
    }

    private ExternalSyncRequest TakePendingRequest(IProSyncQueueItemViewModel item)
    {
        lock (_gate)
        {
            _externalRequests.Remove(item, out var request);
            return request;
        }
    }

    private void PromoteTransient(IProSyncQueueItemViewModel item)
    {
        bool wasTransient;
        lock (_gate)
        {
            wasTransient = _transientItems.Remove(item);
        }

        if (wasTransient)
            SaveQueue();
    }

    private void RemoveIfTransient(IProSyncQueueItemViewModel item)
    {
        bool wasTransient;
        lock (_gate)
        {
            wasTransient = _transientItems.Remove(item);
        }

        if (wasTransient)
        {
            item.Changed -= HandleItemChanged;
            item.MediaAdded -= HandleItemMediaAdded;
            Items.RemoveAll(item);
        }
    }

    private void MoveItemNextInLine(IProSyncQueueItemViewModel item)
    {
        int currentIndex = Items.IndexOf(item);
        if (currentIndex < 0)
            return;

        // A pending request doesn't wait for the items ahead of it: it moves to just
        // behind the running item. When nothing is running it moves to the top.
        int targetIndex = 0;
        var running = RunningItem;
        if (running != null && running != item)
        {
            int runningIndex = Items.IndexOf(running);
            if (runningIndex >= 0)
                targetIndex = currentIndex < runningIndex ? runningIndex : runningIndex + 1;
        }

        if (currentIndex == targetIndex)
            return;

        Items.ShiftItems(currentIndex.AsReadOnlyArrayOf(), targetIndex - currentIndex);

        // Transient items are removed the moment their run completes, so reordering one
        // would persist a change that vanishes before the next app start anyway.
        if (!IsTransient(item))
            SaveQueue();
    }

    private bool IsTransient(IProSyncQueueItemViewModel item)
    {
        lock (_gate)
        {
            return _transientItems.Contains(item);
        }
    }

    #endregion

    #region Run Queue

    public Task StartSync() => StartRun(externalOnly: false);

    private Task StartRun(bool externalOnly)
    {
        lock (_gate)
        {
            if (IsRunning)
            {
                // A manual start joins an active automated run: everything runs.
                if (!externalOnly)
                    _externalOnlyRun = false;

                // The first caller gets the run already in progress, so an external request queued
                // during a run is picked up by that run's loop rather than starting a second one.
                return _runTask ?? Task.CompletedTask;
            }

            _externalOnlyRun = externalOnly;
            _stopAfterCurrent = false;
            IsStopPending = false;
            IsRunning = true;
            var task = RunQueue();
            // A run that finished synchronously is not kept, so IsRunning and _runTask are never
            // left pointing at a task that has already completed.
            _runTask = task.IsCompleted ? null : task;
            return task;
        }
    }

    private async Task RunQueue()
    {
        try
        {
            _attempted.Clear();
            _runOverrides.Clear();

            while (!_stopAfterCurrent)
            {
                var externalOnly = _externalOnlyRun;
                // _attempted.Add runs only for an item that passed IsRunnable, so each item is
                // dispatched at most once per run unless preemption removes it from the set again.
                // Reading _externalOnlyRun on every pass lets a manual start join an external-only
                // run and widen it from the next pick onwards.
                var item = Items.FirstOrDefault(i => IsRunnable(i, externalOnly) && _attempted.Add(i));
                if (item == null)
                    break;

                await RunItem(item);

                // A paused transient item isn't handled within this run: promoting it
                // into the manual queue leaves it paused, untouched, to await a manual
                // resume. Left transient it would be removed below and its paused state
                // lost with it.
                if (item.Status == ProSyncQueueItemStatus.Paused)
                    PromoteTransient(item);
                else
                    RemoveIfTransient(item);
            }
        }
        finally
        {
            lock (_gate)
            {
                IsRunning = false;
                IsStopPending = false;
                RunningItem = null;
                _currentJob = null;
                _runTask = null;
            }
        }
    }

    // A pending external request always runs. Other items run when they are waiting
    // to sync or paused.
    private bool IsRunnable(IProSyncQueueItemViewModel item, bool externalOnly)
    {
        bool pending = HasPendingRequest(item);
        if (pending)
            return true;

        // In an external-only run, an item without a request runs only when
        // preemption has let it into the run.
        bool runnable = !externalOnly || _runOverrides.Contains(item);
        if (runnable)
        {
            runnable = item.Status is ProSyncQueueItemStatus.WaitingToSync or ProSyncQueueItemStatus.Paused;
        }

        return runnable;
    }

    // The full operator run, for preemption.
    private bool IsRunnableInFullRun(IProSyncQueueItemViewModel item)
    {
        return IsRunnable(item, externalOnly: false);
    }

    // When items a full run would pick are moved ahead of the running item, the
    // running sync is paused so the main loop reaches them first, in queue order.
    private void PreemptIfReordered()
    {
        IProSyncQueueItemViewModel running;
        ITranscriptSyncJob job;
        bool externalOnly;

        lock (_gate)
        {
            // Once a stop or pause has been requested, reordering never interrupts the job.
            if (!IsRunning || _stopAfterCurrent)
                return;

            running = RunningItem;
            job = _currentJob;
            externalOnly = _externalOnlyRun;
        }

        if (running == null || job == null)
            return;

        // Leave the job alone when a pause is already requested or its sync lines
        // no longer cover all of its lines.
        if (job.IsPauseRequested || job.SyncLines.Count != job.AllLines.Count)
            return;

        int runningIndex = Items.IndexOf(running);
        // When the running item is at the top, nothing can be ahead of it.
        if (runningIndex <= 0)
            return;

        var overtaker = Items.Take(runningIndex)
            .Where(i => IsRunnableInFullRun(i) && !_attempted.Contains(i))
            .ToList();
        if (overtaker.Count == 0)
            return;

        // In an external-only run, the overtaking items and the running one must be
        // let into the run, or the loop would skip them.
        if (externalOnly)
        {
            foreach (var joining in overtaker)
                _runOverrides.Add(joining);

            _runOverrides.Add(running);
        }

        Log.Info($"ProSync Queue: pausing '{running.Deposition.Id}' — a reordered item is now ahead of it.");

        // Pausing ends the running item's sync; dropping it from the attempted set
        // lets the loop pick it up again later.
        _attempted.Remove(running);
        _ = job.Pause().HandleFaulted();
    }

    private async Task RunItem(IProSyncQueueItemViewModel item)
    {
        ITranscriptSyncJob job = null;
        var request = TakePendingRequest(item);
        // A request is consumed whether or not the item is still listed. An item with no request
        // that has been removed from Items is skipped.
        if (request == null && !Items.Contains(item))
            return;

        RunningItem = item;
        try
        {
            if (request != null)
            {
                // A fault inside Start goes to the caller's task and then to the item
                // through the handler below.
                try
                {
                    job = request.Start();
                    // The caller gets the job as soon as it starts, not when the sync finishes.
                    request.Tcs.TrySetResult(job);
                }
                catch (Exception ex)
                {
                    request.Tcs.TrySetException(ex);
                    // The exception is rethrown so that the general handler below also marks the
                    // item failed.
                    throw;
                }
            }

            // A paused item is resumed where possible. If nothing can be resumed, its status is
            // refreshed and a fresh sync is queued below.
            if (job == null && item.Status == ProSyncQueueItemStatus.Paused)
            {
                job = await SyncService.TryResumeSync(item.Deposition);
                if (job == null)
                    await item.RefreshStatus();
            }

            if (job == null)
            {
                await item.Save();

                // Keep a copy of the transcript as it was before syncing; if it can't
                // be loaded, the sync goes on without it.
                if (TranscriptToolkit.TryLoadTranscriptDto(item.Deposition, out var beforeAutoSync, doNotCopyToRecords: true))
                {
                    var snapshotPath = Path.ChangeExtension(item.Deposition.Transcript.GetAbsoluteFilePath(), ".before-autosync.xml");
                    TranscriptToolkit.SaveTranscriptDto(snapshotPath, beforeAutoSync);
                }

                var alignerSettings = new ForcedAlignerSettings();
                alignerSettings.SetDefaults();
                job = await SyncService.AddToSyncQueue(item.Deposition, alignerSettings);
            }

            _currentJob = job;
            item.OnSyncStarted(job);

            await job.Task;

            item.OnSyncEnded();
            await item.RefreshStatus();
        }
        catch (OperationCanceledException)
        {
            try
            {
                // The sync was stopped or paused; record the item's new status.
                item.OnSyncEnded();
                await item.RefreshStatus();
            }
            catch (CaseNotAvailableException)
            {
                // The case closed before the status could be refreshed.
            }
        }
        catch (Exception ex)
        {
            Log.Handle(ex, suppressDialog: false);
            item.SetFailed(ex.Message);
        }
        finally
        {
            // This runs on every path, including when the sync was cancelled, so it can follow an
            // earlier OnSyncEnded call for the same item.
            item.OnSyncEnded();
            _currentJob = null;
            RunningItem = null;
        }
    }

    public async Task StopSyncNow()
    {
        // The flag stops the loop from taking another item after the current one, and StartRun
        // resets it.
        _stopAfterCurrent = true;
        IsStopPending = true;

        var job = _currentJob;
        if (job != null)
            await job.Stop();
    }

    public async Task PauseSyncNow()
    {
        _stopAfterCurrent = true;
        IsStopPending = true;

        var job = _currentJob;
        if (job != null)
            await job.Pause();
    }

    public void StopSyncAfterCurrent()
    {
        _stopAfterCurrent = true;
        IsStopPending = true;
    }

    #endregion

    #region App / Case Close

    public async Task RefreshStatuses()
    {
        foreach (var item in Items.ReadOnly)
            await item.RefreshStatus();
    }

    private async Task HandleCaseCloseRequestReceived(object sender, CaseCloseRequestReceivedMessage message, CancellationToken token)
    {
        // Close waits for the queue run: the running sync is paused and the run is
        // allowed to finish.
        Task runTask;
        lock (_gate)
        {
            runTask = _runTask;
        }

        if (runTask == null)
            return;

        Log.Info("ProSync Queue: pausing the running sync so the case can close.");

        // Pausing also sets the stop flag, so the run ends after the current item and the wait on
        // runTask below can finish.
        await PauseSyncNow();

        try
        {
            await runTask;
        }
        catch (Exception ex)
        {
            Log.Handle(ex, suppressDialog: false);
        }
    }

    private Task HandleCaseClosed(object sender, CaseClosedMessage message, CancellationToken token)
    {
        List<ExternalSyncRequest> pendingRequests;
        lock (_gate)
        {
            pendingRequests = _externalRequests.Values.ToList();
            _externalRequests.Clear();
            _transientItems.Clear();

            foreach (var item in Items.ReadOnly)
            {
                item.Changed -= HandleItemChanged;
                item.MediaAdded -= HandleItemMediaAdded;
            }

            // Clearing under the lock keeps the queue and the request state consistent for any
            // reader taking _gate.
            Items.Clear();

            RunningItem = null;
            _currentJob = null;
            _caseContext = null;
            _loadedCaseId = null;
            _stopAfterCurrent = false;
            IsStopPending = false;
        }

        // The case is gone — anything still waiting on these requests would otherwise
        // wait forever.
        foreach (var request in pendingRequests)
            request.Tcs.TrySetCanceled();

        return Task.CompletedTask;
    }

    #endregion

    private ITranscriptToolkit TranscriptToolkit => MediaContext.TranscriptToolkit;

    private ITranscriptSyncService SyncService { get; }

    private Media.IMediaContext MediaContext { get; }

    public IProSyncQueueItemViewModel RunningItem
    {
        get => _runningItem;
        private set => SetProperty(ref _runningItem, value);
    }

    public bool IsRunning
    {
        get => _isRunning;
        private set => SetProperty(ref _isRunning, value);
    }

    public bool IsStopPending
    {
        get => _isStopPending;
        private set => SetProperty(ref _isStopPending, value);
    }

    public event EventHandler ItemChanged;
    public event EventHandler ItemMediaAdded;

    private sealed class ExternalSyncRequest
    {
        public ExternalSyncRequest(Func<ITranscriptSyncJob> start)
        {
            Start = start;
        }

        public Func<ITranscriptSyncJob> Start { get; }

        // shouldn't run its continuations synchronously within the queue run
        public TaskCompletionSource<ITranscriptSyncJob> Tcs { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}

public sealed class ProSyncQueueEntry
{
    public int DepositionAutoId { get; set; }
    public string DepositionId { get; set; }
}
