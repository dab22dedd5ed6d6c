using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.ViewModels.Designations;
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace OblaRo.Transcripts;

public interface IProSyncQueueService : INotifyPropertyChanged
{
    /// <summary>
    /// Call before using Items so the persisted queue is read first.
    /// </summary>
    Task EnsureLoaded();

    /// <summary>
    /// Returns the existing item when the deposition is already queued.
    /// </summary>
    Task<IProSyncQueueItemViewModel> AddDeposition(Deposition deposition);
    IProSyncQueueItemViewModel FindItem(Deposition deposition);
    /// <summary>
    /// Returns false when the item was not in the queue.
    /// </summary>
    bool RemoveItem(IProSyncQueueItemViewModel item);

    /// <summary>
    /// Reorders Items; moving the first item up or the last down leaves order unchanged.
    /// </summary>
    void MoveItemUp(IProSyncQueueItemViewModel item);
    void MoveItemDown(IProSyncQueueItemViewModel item);

    /// <summary>
    /// Atomically registers a pending sync job and appends it to the queue, closing the gap
    /// between the callers registering their job and the queue running it.
    /// </summary>
    Task<ITranscriptSyncJob> EnqueueSync(Deposition deposition, Func<ITranscriptSyncJob> startJob);

    /// <summary>
    /// Returns true and sets <paramref name="jobTask"/> if a sync for this deposition is
    /// pending or running (including the window between registration and queuing).
    /// </summary>
    bool TryGetPendingSync(Deposition deposition, out Task<ITranscriptSyncJob> jobTask);

    /// <summary>
    /// Cancels the pending or running sync for this deposition, if there is one.
    /// </summary>
    bool TryCancelPendingSync(Deposition deposition);

    /// <summary>
    /// Begins processing items in order until the queue is empty or stopped.
    /// </summary>
    Task StartSync();

    /// <summary>
    /// Immediately visibly stops the currently running item, and afterwards halts the queue (doesn't start new work).
    /// </summary>
    Task StopSyncNow();
    /// <summary>
    /// Unlike stop, pause keeps progress so the item can resume from its checkpoints.
    /// </summary>
    Task PauseSyncNow();

    /// <summary>
    ///  Requests a visible halt to the currently running item and afterwards halts the queue (doesn't start new work).
    /// </summary>
    void StopSyncAfterCurrent();

    /// <summary>
    /// Recomputes each queue item's status from its SyncJob's recorded state.
    /// </summary>
    Task RefreshStatuses();

    ObservableList<IProSyncQueueItemViewModel> Items { get; }
    /// <summary>
    /// Null when nothing is syncing.
    /// </summary>
    IProSyncQueueItemViewModel RunningItem { get; }
    bool IsRunning { get; }
    bool IsStopPending { get; }

    event EventHandler ItemChanged;
    event EventHandler ItemMediaAdded;
}
