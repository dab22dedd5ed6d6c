using System.Collections.Concurrent;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// FIFO pool of <see cref="KaldiWorker"/> instances. Callers take a worker
/// with Get and return it with Put after each task.
/// </summary>
public sealed class KaldiWorkerQueue : IKaldiWorkerQueue
{
    /// <summary>
    /// The semaphore count tracks idle workers in _queue. Every Enqueue is paired with one Release;
    /// the one Release without an Enqueue is that of a pool left empty by a failed replacement.
    /// </summary>
    private readonly SemaphoreSlim _sem;
    private readonly ConcurrentQueue<IKaldiWorker> _queue = new();
    private readonly Func<IKaldiWorker> _factory;
    /// <summary>
    /// _capacity counts live workers, idle or checked out. It and _faultCount change only under
    /// _capacityLock.
    /// </summary>
    private readonly object _capacityLock = new();
    private int _capacity;
    private int _faultCount;
    private bool _disposed;

    public event EventHandler<KaldiWorkerFaultedEventArgs>? WorkerFaulted;

    /// <summary>
    /// Takes ownership of the workers and needs at least one. The int.MaxValue ceiling lets Put and
    /// Replace release without limit.
    /// </summary>
    public KaldiWorkerQueue(IEnumerable<IKaldiWorker> workers, Func<IKaldiWorker> factory)
    {
        ArgumentNullException.ThrowIfNull(workers);
        ArgumentNullException.ThrowIfNull(factory);

        _factory = factory;
        int initialCount = 0;
        foreach (var w in workers)
        {
            if (w is null)
                throw new ArgumentException("Worker cannot be null.", nameof(workers));
            _queue.Enqueue(w);
            initialCount++;
        }

        if (initialCount == 0)
            throw new ArgumentException("At least one worker required.", nameof(workers));

        _capacity = initialCount;
        _sem = new SemaphoreSlim(initialCount, int.MaxValue);
    }

    /// <summary>
    /// Starts nthreads workers up front. If one fails, the ones already started are stopped before
    /// rethrowing. The factory reuses the same resources and graph.
    /// </summary>
    public static KaldiWorkerQueue Build(
        IKaldiResources resources,
        string hclgPath,
        int nthreads = 4,
        ILineSink? kaldiLogger = null)
    {
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(nthreads);

        static IKaldiWorker Create(
            IKaldiResources resources,
            string hclgPath,
            ILineSink? kaldiLogger) =>
            new KaldiWorker(
                resources.NnetGpuPath,
                hclgPath,
                resources.WorkerPath,
                kaldiLogger,
                KaldiWorker.DefaultBlasThreadCount);

        var workers = new List<IKaldiWorker>(nthreads);
        try
        {
            for (int i = 0; i < nthreads; i++)
                workers.Add(Create(resources, hclgPath, kaldiLogger));
        }
        catch
        {
            foreach (var worker in workers)
                StopQuietly(worker);
            throw;
        }

        return new KaldiWorkerQueue(workers, () => Create(resources, hclgPath, kaldiLogger));
    }

    /// <summary>
    /// Wait for any idle worker and take it out of the queue.
    /// Blocks until one is available.
    /// </summary>
    public IKaldiWorker Get(CancellationToken ct = default)
    {
        ThrowIfDisposed();
        // Cancellation throws here without taking a slot.
        _sem.Wait(ct);
        if (_queue.TryDequeue(out var worker))
            return worker;

        // The slot is given back so the count does not drop when the queue was empty.
        _sem.Release();
        throw new InvalidOperationException("KaldiQueue: failed to dequeue worker.");
    }

    /// <summary>Return a healthy worker to the queue.</summary>
    public void Put(IKaldiWorker worker)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(worker);
        _queue.Enqueue(worker);
        _sem.Release();
    }

    /// <summary>
    /// Permanently remove a faulted worker from the live pool. The semaphore
    /// slot acquired by <see cref="Get"/> is consumed rather than released,
    /// so the pool shrinks; a replacement is created only when the pool
    /// would otherwise be empty.
    /// </summary>
    public int Retire(IKaldiWorker worker, KaldiWorkerFaultedException fault)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(worker);

        // The id is captured before the worker is stopped, for the event.
        int workerProcessId = worker.ProcessId;
        StopQuietly(worker);

        int capacity;
        lock (_capacityLock)
        {
            _faultCount++;
            _capacity--;

            // With one worker left, retiring drops capacity to 0; a replacement is created and
            // capacity is set back to 1.
            if (_capacity <= 0)
            {
                // Keep at least one worker in the pool. If the factory throws, the slot is still
                // released, with no worker behind it, so Get fails instead of waiting for ever.
                try
                {
                    var replacement = _factory();
                    _queue.Enqueue(replacement);
                }
                finally
                {
                    _sem.Release();
                }
                _capacity = 1;
            }

            capacity = _capacity;
        }

        // Raised after the lock is released, so handlers run without holding it.
        WorkerFaulted?.Invoke(this, new KaldiWorkerFaultedEventArgs(
            workerProcessId, fault, poolShrank: true, capacity));
        return capacity;
    }

    /// <summary>
    /// Replace a faulted worker with a fresh one while retaining pool
    /// capacity. The replacement takes over the semaphore slot of the
    /// faulted worker.
    /// </summary>
    public int Replace(IKaldiWorker worker, Exception error)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(worker);

        int workerProcessId = worker.ProcessId;
        StopQuietly(worker);

        int capacity;
        lock (_capacityLock)
        {
            // Capacity and fault count are unchanged once the replacement starts. The Release
            // stands in for the slot the faulted worker took in Get.
            IKaldiWorker replacement;
            try
            {
                replacement = _factory();
            }
            catch
            {
                // Without a replacement the pool is one smaller, as after Retire; a pool left
                // empty still gets the slot back, with no worker, so Get fails instead of waiting.
                if (--_capacity == 0)
                    _sem.Release();
                throw;
            }
            _queue.Enqueue(replacement);
            _sem.Release();
            capacity = _capacity;
        }

        WorkerFaulted?.Invoke(this, new KaldiWorkerFaultedEventArgs(
            workerProcessId, error, poolShrank: false, capacity));
        return capacity;
    }

    public int Capacity
    {
        get { lock (_capacityLock) return _capacity; }
    }

    public int FaultCount
    {
        get { lock (_capacityLock) return _faultCount; }
    }

    private static void StopQuietly(IKaldiWorker worker)
    {
        try { worker.Stop(); } catch { }
        try { worker.Dispose(); } catch { }
    }

    /// <summary>
    /// Only idle workers are stopped here. Afterwards Put, Retire and Replace throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        while (_queue.TryDequeue(out var worker))
            StopQuietly(worker);

        _sem.Dispose();
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(KaldiWorkerQueue));
    }
}
