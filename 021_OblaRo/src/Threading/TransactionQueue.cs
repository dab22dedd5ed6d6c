#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Logging;

namespace OblaRo.Threading;

/// <summary>
///     FIFO queue of <see cref="IWork" /> to create causality amongst background threads.
/// </summary>
public class TransactionQueue(bool allowConcurrentTransactions = false, bool useBackgroundThread = false) : ObservableObject
{
    /// <summary>
    /// This is the floor on the stalled idle wait, so the loop cannot spin when the warning
    /// deadline is near or already passed.
    /// </summary>
    private static readonly TimeSpan MinimumStallWait = TimeSpan.FromMilliseconds(10);

    private readonly List<TransactionQueueEntry> _queue = [];
    /// <summary>
    /// The semaphore starts at zero. Signal releases only when the count is zero, so repeated
    /// signals coalesce into one wake-up instead of piling up permits. Every Signal call happens
    /// under SyncLock, which keeps the check and the release from racing.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly bool _allowConcurrentTransactions = allowConcurrentTransactions;
    private readonly bool _useBackgroundThread = useBackgroundThread;

    private TaskCompletionSource? _startPromise;
    private TaskCompletionSource? _stopPromise;
    private Thread? _processingThread;

    // Stall detection: raised when a pinned transaction has had pending work queued but idle for
    // longer than StallWarningInterval. The hook is passive — it makes an existing silent stall
    // diagnosable but does not change the scheduling contract.
    private DateTime? _stallStartUtc;
    private DateTime _stallLastRaisedUtc;
    private long _idleLookCount;

    /// <summary>
    ///     Fired when a pinned transaction has been stalled — pending work exists but the pinned transaction
    ///     has done no work — for longer than <see cref="StallWarningInterval" />. Emitted at most once per
    ///     interval while the stall persists; resets when dispatch resumes.
    /// </summary>
    public event EventHandler<TransactionQueueStalledEventArgs>? Stalled;

    /// <summary>
    ///     How long a pinned transaction may remain stalled — pending work queued but no progress — before
    ///     <see cref="Stalled" /> is raised. Defaults to 30 seconds.
    /// </summary>
    public TimeSpan StallWarningInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    ///     Idle poll interval (and the ceiling on it while stalled). Defaults to 1 second.
    /// </summary>
    internal TimeSpan IdleWaitInterval { get; set; } = TimeSpan.FromSeconds(1);

    public event EventHandler<WorkErrorEventArgs>? WorkErrored;

    /// <summary>
    ///     Push a transaction onto this queue.
    /// </summary>
    /// <param name="work">The <see cref="IWork" /> instance that will be fired in a background thread.</param>
    /// <param name="transactionId">An assigned id for the transaction. Multiple works can have the same id.</param>
    public void Enqueue(IWork work, int transactionId)
    {
        // Entries sharing an id are dispatched in the order they were enqueued, because dispatch
        // takes the first match.
        using (var _ = TimedLocker.Lock(SyncLock, true))
        {
            var item = new TransactionQueueEntry(work, transactionId);
            _queue.Add(item);
            Signal();
        }
    }

    /// <summary>
    /// Only queued entries of the transaction are removed; work already running as Current is not
    /// stopped. Unpinning lets other transactions be dispatched.
    /// </summary>
    public void Dequeue(int transactionId)
    {
        using var _ = TimedLocker.Lock(SyncLock, true);
        _queue.RemoveAll(q => q.TransactionId == transactionId);

        if (CurrentTransactionId == transactionId)
        {
            CurrentTransactionId = 0;
        }

        Signal();
    }

    private void Signal()
    {
        if (_signal.CurrentCount == 0)
        {
            _signal.Release();
        }
    }

    /// <summary>
    /// Repeated calls return the same task. That task completes once the processing thread enters
    /// Run.
    /// </summary>
    public Task Start()
    {
        using (var _ = TimedLocker.Lock(SyncLock, false))
        {
            if (_startPromise != null)
            {
                return _startPromise.Task;
            }

            _startPromise = new TaskCompletionSource();
        }

        _processingThread = new Thread(Run);

        var mode = _allowConcurrentTransactions ? "C" : "";

        if (_useBackgroundThread)
        {
            mode += "B";
        }

        _processingThread.Name = "OblaRo Transaction Queue Thread" + " [" + mode + "]";
        // With useBackgroundThread false, this is a foreground thread and keeps the process alive
        // until Stop lets it exit.
        _processingThread.IsBackground = _useBackgroundThread;
        _processingThread.Start();

        return _startPromise.Task;
    }

    /// <summary>
    /// Throws if Start was never called; repeated calls return the same task. The loop checks for
    /// stop only between items, so running work finishes first. Signal cuts short an idle wait, and
    /// Join runs on the thread pool so the caller is not blocked.
    /// </summary>
    public Task Stop()
    {
        using (var _ = TimedLocker.Lock(SyncLock, false))
        {
            if (_startPromise == null)
            {
                throw new InvalidOperationException();
            }

            if (_stopPromise != null)
            {
                return _stopPromise.Task;
            }

            _stopPromise = new TaskCompletionSource();

            Signal();

            Task.Run(() =>
            {
                _processingThread?.Join();

                _stopPromise.TrySetResult();
            });
        }


        return _stopPromise.Task;
    }

    private void Run()
    {
        try
        {
            _startPromise?.TrySetResult();
            RunInternal();
        }
        catch (Exception err)
        {
            // The stop task is faulted only if Stop was already called; otherwise the failure is
            // only logged.
            _stopPromise?.TrySetException(err);
            Log.Handle(err, LogAspect.Threading);
            Log.Error("A fatal error has brought down a transaction queue."
                      + Str.Nl2
                      + "This is bad. Please report the error and close and relaunch the app.", LogAspect.Threading);
        }
    }

    /// <summary>
    /// Once a transaction id is dispatched, only entries with that id are taken until Dequeue
    /// unpins it. Example: with queue [A(5), B(7), C(5)] and nothing pinned, A runs and pins 5,
    /// then C runs, and B(7) waits for Dequeue(5). With concurrent transactions allowed, B is taken
    /// once no 5 remains, and the pin moves to 7.
    /// </summary>
    private void RunInternal()
    {
        while (_stopPromise == null)
        {
            using (var _ = TimedLocker.Lock(SyncLock, false))
            {
                if (_queue.Count > 0)
                {
                    var idx = 0;

                    // Zero means nothing is pinned, so the head entry is taken.
                    if (CurrentTransactionId > 0)
                    {
                        idx = _queue.FindIndex(q => q.TransactionId == CurrentTransactionId);
                    }

                    if (idx < 0 && _allowConcurrentTransactions)
                    {
                        idx = 0;
                    }

                    if (idx >= 0)
                    {
                        Current = _queue[idx];
                        CurrentTransactionId = Current.TransactionId;
                        _queue.RemoveAt(idx);
                    }
                }
            }

            // Nothing is eligible: either the queue is empty or the pinned transaction has nothing
            // queued.
            if (Current == null)
            {
                Interlocked.Increment(ref _idleLookCount);
                CheckForStall();
                _signal.Wait(GetIdleWait());
                continue;
            }

            // Work was selected, so any stall window ends here.
            _stallStartUtc = null;

            var start = DateTime.Now;
            var id = Current.TransactionId;

            LogToFile("TX BEGIN", id);

            var work = Current.Work;

            try
            {
                work.Errored += Work_Errored;
                // This blocks the queue thread, so only one work runs at a time. Faults arrive
                // wrapped in AggregateException, hence GetBaseException in the log line.
                work.Run().Wait();
            }
            catch (Exception err)
            {
                LogToFile($"TX ERROR: '{err.GetBaseException().Message}'", id);
            }
            finally
            {
                // The error subscription lasts only for this run.
                work.Errored -= Work_Errored;

                using (var _ = TimedLocker.Lock(SyncLock, false))
                {
                    // Current is cleared under the lock so Count stops including the finished
                    // entry.
                    Current = null;
                }

                LogToFile("TX END", id, DateTime.Now - start);
            }
        }
    }

    private void LogToFile(string message, int id, TimeSpan? duration = null)
    {
    }

    // Raises the Stalled event when the pinned transaction has had pending work queued but made no
    // progress for longer than StallWarningInterval. Passive: no scheduling change; intended to make an
    // existing silent stall loud. Throttles to one event per interval during a single stall;
    // _stallStartUtc is cleared once dispatch resumes (RunInternal sets it to null when work is selected).
    // Runs only on the queue's own idle thread.
    //
    // Concurrent-transactions mode is exempt: there RunInternal dispatches any pending transaction
    // independent of CurrentTransactionId, so a blocked pinned transaction is worked around by the queue itself.
    private void CheckForStall()
    {
        if (_allowConcurrentTransactions)
        {
            return;
        }

        int pinnedTransactionId;
        int pendingCount;
        bool pinnedHasPendingWork = false;

        using (var _ = TimedLocker.Lock(SyncLock, false))
        {
            pinnedTransactionId = CurrentTransactionId;
            pendingCount = _queue.Count;

            if (pinnedTransactionId > 0)
            {
                pinnedHasPendingWork = _queue.Exists(q => q.TransactionId == pinnedTransactionId);
            }
        }

        // No stall: idle with nothing pinned or nothing pending, or the pinned transaction still has
        // work waiting to dispatch (progress pending). Reset the window so a genuine stall is timed
        // from when work next sits un-dispatched.
        if (pinnedTransactionId <= 0 || pendingCount == 0 || pinnedHasPendingWork)
        {
            _stallStartUtc = null;
            return;
        }

        DateTime now = DateTime.UtcNow;

        // First detection only starts the clock; the event fires no sooner than
        // StallWarningInterval after it.
        if (_stallStartUtc is null)
        {
            _stallStartUtc = now;
            _stallLastRaisedUtc = now;
            return;
        }

        // Example with a 30 s interval: a stall first seen at t raises at about t+30 s with
        // StallDuration 30 s, then at t+60 s with 60 s, until work is dispatched.
        if (now - _stallLastRaisedUtc >= StallWarningInterval)
        {
            _stallLastRaisedUtc = now;
            Stalled?.Invoke(this, new TransactionQueueStalledEventArgs(
                pinnedTransactionId, now - _stallStartUtc.Value, pendingCount));
        }
    }

    // While a stall is developing, shrink the wait so the warning fires close to its deadline rather
    // than up to a full idle interval late. Bounded below so the loop can't spin.
    private TimeSpan GetIdleWait()
    {
        TimeSpan idle = IdleWaitInterval;

        // Not currently stalled — plain idle.
        if (_stallStartUtc is null)
        {
            return idle;
        }

        // Stalled: walk toward the warning deadline rather than polling at the full idle interval.
        var sinceLast = DateTime.UtcNow - _stallLastRaisedUtc;

        // A negative value means the wall clock moved backwards. Both that case and an overdue
        // warning fall back to the floor.
        if (sinceLast < TimeSpan.Zero || sinceLast >= StallWarningInterval)
        {
            return MinimumStallWait;
        }

        var remaining = StallWarningInterval - sinceLast;

        if (remaining < MinimumStallWait)
        {
            return MinimumStallWait;
        }

        // Example with a 30 s interval and 1 s idle: 29.6 s since the last raise gives a 400 ms
        // wait. 29.995 s gives 5 ms, which is raised to the 10 ms floor. 10 s gives the full 1 s.
        return remaining < idle ? remaining : idle;
    }

    /// <summary>
    /// Errors from any sender other than the running work are dropped.
    /// </summary>
    private void Work_Errored(object sender, WorkErrorEventArgs e)
    {
        var h = WorkErrored;

        if (h is null)
        {
            return;
        }

        // Should only occur on a work that belongs to this queue's current Work instance.
        if (Current?.Work == sender)
        {
            h(this, e);
        }
    }

    private TransactionQueueEntry? Current { get; set; }

    private int CurrentTransactionId { get; set; }

    /// <summary>
    /// The count includes the entry currently running, so it is zero only when idle with an empty
    /// queue.
    /// </summary>
    public int Count
    {
        get
        {
            using (var _ = TimedLocker.Lock(SyncLock, false))
            {
                var count = _queue.Count;

                if (Current != null)
                {
                    count++;
                }

                return count;
            }
        }
    }

    /// <summary>
    /// Zero until Start creates the thread.
    /// </summary>
    public int ThreadId => _processingThread?.ManagedThreadId ?? 0;

    // Test/diagnostic: how many times the processing thread has reached the idle wait.
    internal long IdleLookCount => Interlocked.Read(ref _idleLookCount);
}

/// <summary>
///     Payload for <see cref="TransactionQueue.Stalled" />: the pinned transaction has pending work but has
///     made no progress for longer than the configured warning interval.
/// </summary>
public class TransactionQueueStalledEventArgs(int blockingTransactionId, TimeSpan stallDuration, int pendingCount)
    : EventArgs
{
    /// <summary>The pinned transaction id that is blocking progress.</summary>
    public int BlockingTransactionId { get; } = blockingTransactionId;

    /// <summary>How long the pinned transaction has gone without progress while work is pending.</summary>
    public TimeSpan StallDuration { get; } = stallDuration;

    /// <summary>Total number of transactions currently queued.</summary>
    public int PendingCount { get; } = pendingCount;
}

public class TransactionQueueEntry
{
    public TransactionQueueEntry(IWork work, int transactionId)
    {
        // Ids start at 1 because 0 means "nothing pinned" in TransactionQueue.
        Guard.IsBetween(1, int.MaxValue, transactionId);
        Work = work;
        TransactionId = transactionId;
    }

    public IWork Work { get; }

    /// <summary>
    ///     Identifier for transactions that are reentrant (parent-child transactions).
    /// </summary>
    public int TransactionId { get; }
}
