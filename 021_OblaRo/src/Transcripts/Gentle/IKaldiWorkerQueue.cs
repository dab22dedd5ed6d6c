namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Manages a pool of KaldiWorker processes. Callers borrow a worker via Get() and
/// must return it via Put() — use the try/finally pattern without exception.
/// Pool is pre-warmed at construction; Get() blocks when all workers are checked out.
/// </summary>
public interface IKaldiWorkerQueue : IDisposable
{
    /// <summary>
    /// Blocks while every worker is checked out; cancelling ct ends the wait.
    /// </summary>
    IKaldiWorker Get(CancellationToken ct = default);
    /// <summary>
    /// Call from a finally block after Get, so a borrowed worker is returned even when the work
    /// throws.
    /// </summary>
    void Put(IKaldiWorker worker);
    int Retire(IKaldiWorker worker, KaldiWorkerFaultedException fault);
    int Replace(IKaldiWorker worker, Exception error);

    /// <summary>Total number of workers the pool was sized to at construction.</summary>
    int Capacity { get; }

    /// <summary>How many workers have been retired in this pool's lifetime.</summary>
    int FaultCount { get; }

    /// <summary>Raised when a worker is retired mid-sync. Subscribers (app-level) can
    /// fan this out to observability sinks (Sentry breadcrumb, OTLP event).</summary>
    event EventHandler<KaldiWorkerFaultedEventArgs>? WorkerFaulted;
}
