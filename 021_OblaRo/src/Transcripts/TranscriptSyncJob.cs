using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Transcripts;

/// <summary>
/// One queued sync of a deposition: the lines to sync and the work that syncs them.
/// </summary>
public sealed class TranscriptSyncJob : ITranscriptSyncJob
{
    private readonly Work _work;
    private readonly SyncPauseToken _pauseToken;

    public TranscriptSyncJob(Deposition deposition,
        IReadOnlyList<ITranscriptLineViewModel> syncLines,
        IReadOnlyList<ITranscriptLineViewModel> allLines,
        IReadOnlyList<ITranscriptSegmentViewModel> allSegments,
        IForcedAlignerSettings settings,
        Work work,
        SyncPauseToken pauseToken)
    {
        Deposition = deposition;
        SyncLines = syncLines;
        AllLines = allLines;
        AllSegments = allSegments;
        Settings = settings;
        _work = work;
        _pauseToken = pauseToken;
        CreatedOn = DateTime.Now;
    }

    /// <summary>Runs the sync; answers when it ends, however it ends.</summary>
    public Task Start() => _work.Run();

    /// <summary>
    /// Asks the sync to pause at its next resumable step and stops the work, without waiting for
    /// it.
    /// </summary>
    public Task Stop()
    {
        _pauseToken.RequestPause();
        _work.TryCancel();
        return Task.CompletedTask;
    }

    /// <summary>Pauses the sync and waits until it has stopped.</summary>
    public async Task Pause()
    {
        await Stop();
        try
        {
            await _work.Task;
        }
        catch (OperationCanceledException)
        {
        }
    }

    public bool IsPauseRequested => _pauseToken.IsPauseRequested;

    public bool IsPaused => _pauseToken.IsPaused;

    public float PausedPercentComplete => _pauseToken.PausedPercentComplete;

    public DateTime CreatedOn { get; }

    public Deposition Deposition { get; }

    public IReadOnlyList<ITranscriptLineViewModel> SyncLines { get; }

    public IReadOnlyList<ITranscriptLineViewModel> AllLines { get; }

    public IReadOnlyList<ITranscriptSegmentViewModel> AllSegments { get; }

    public IForcedAlignerSettings Settings { get; }

    public Task Task => _work.Task;

    public IExecutionStatus Status => _work;
}
