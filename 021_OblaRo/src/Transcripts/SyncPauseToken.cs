namespace OblaRo.Transcripts;

/// <summary>
/// Shared by a sync job and its running work: the job asks for a pause, and the work, once it
/// has stopped at a step it can resume from, says how far it got.
/// </summary>
public sealed class SyncPauseToken
{
    private volatile bool _isPauseRequested;
    private volatile bool _isPaused;
    private float _pausedPercentComplete;

    /// <summary>Asks the work to stop where it can resume.</summary>
    public void RequestPause() => _isPauseRequested = true;

    /// <summary>Records that the work stopped at <paramref name="percentComplete"/>.</summary>
    public void MarkPaused(float percentComplete)
    {
        Volatile.Write(ref _pausedPercentComplete, percentComplete);
        _isPaused = true;
    }

    public bool IsPauseRequested => _isPauseRequested;

    public bool IsPaused => _isPaused;

    public float PausedPercentComplete => Volatile.Read(ref _pausedPercentComplete);
}
