using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// The syncing job, used for forced alignment between audio and transcript. The object enables a mechanism for the
/// user to pause between syncing steps.
/// </summary>
public interface ITranscriptSyncJob
{
    /// <summary>
    /// Pauses before the next sync process is executed. If no sync process is going on this is ignored.
    /// A sync process is unpaused and executed simply by calling Start again. The pause to take place, you need to call
    /// to wait for <see cref="IBackgroundService.WhenIdle"/>.
    /// </summary>
    Task Stop();

    /// <summary>
    /// Synchronized pause-ing the sync process. This ensures there will be no break in the sync process and the service
    /// is actually idle.
    /// </summary>
    Task Pause();

    /// <summary>
    /// Stop only requests a pause, which takes effect before the next sync step, so a pause can be
    /// requested while work is still running.
    /// </summary>
    bool IsPauseRequested { get; }
    bool IsPaused { get; }
    float PausedPercentComplete { get; }
    DateTime CreatedOn { get; }
    Deposition Deposition { get; }
    /// <summary>
    /// SyncLines is kept separate from AllLines, matching the AddToSyncQueue overload that takes
    /// both lists.
    /// </summary>
    IReadOnlyList<ITranscriptLineViewModel> SyncLines { get; }
    IReadOnlyList<ITranscriptLineViewModel> AllLines { get; }
    IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; }
    IForcedAlignerSettings Settings { get; }
    Task Task { get; }
    IExecutionStatus Status { get; }
}
