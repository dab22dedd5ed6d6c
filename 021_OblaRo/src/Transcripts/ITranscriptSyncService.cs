using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// Defines the service for queuing transcript sync jobs.
/// </summary>
public interface ITranscriptSyncService
{
    /// <summary>
    /// Queues the jobbed for processing
    /// </summary>
    Task<ITranscriptSyncJob> AddToSyncQueue(Deposition deposition, IForcedAlignerSettings settings);

    /// <summary>
    /// Queues the jobbed for processing
    /// </summary>
    ITranscriptSyncJob AddToSyncQueue(Deposition deposition, IReadOnlyList<ITranscriptLineViewModel> syncLines, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments, IForcedAlignerSettings settings);

    /// <summary>
    /// Current is nullable and must be checked before use.
    /// </summary>
    ITranscriptSyncJob? Current { get; }
    bool IsSyncing { get; }

    /// <summary>
    /// Attempts to resume a paused sync for the given deposition from persisted state.
    /// Returns null if no paused state exists.
    /// </summary>
    Task<ITranscriptSyncJob?> TryResumeSync(Deposition deposition);

    /// <summary>
    /// Discards paused sync state for the given deposition without resuming.
    /// </summary>
    Task DiscardPausedSync(Deposition deposition);

    /// <summary>
    /// Returns the outcome of a previous paused sync run, if one has completed.
    /// </summary>
    Task<ProSyncPauseState?> GetPausedSyncState(Deposition deposition);
}
