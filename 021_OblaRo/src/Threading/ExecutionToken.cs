/*
 * Provides cancellation tokens that each carry a process-wide unique id and a
 * CancellationTokenSource, and that track which IWork items are running under them. Registered
 * work is held in a local set and, when a Source is present, mirrored to that source's WorkList.
 * Dispose hands the token back to the source and then disposes the cancellation source. The
 * case-scoped subclasses add an ICaseContext, and the holding variant also disposes that context
 * once, the first time Dispose runs.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>
///     Like <see cref="ExecutionToken" />, but holds a reference to its <see cref="ICaseContext" /> until
///     <see cref="ExecutionToken.Dispose" /> is invoked. Prevents premature release of the case context when
///     executing an async operation.
/// </summary>
public class CaseScopedHoldingExecutionToken : CaseScopedExecutionToken
{
    public CaseScopedHoldingExecutionToken(ICaseContext caseContext)
        : base(caseContext)
    {
        HeldContext = caseContext;
    }

    public CaseScopedHoldingExecutionToken(IExecutionTokenSource source, ICaseContext caseContext)
        : base(source, caseContext)
    {
        HeldContext = caseContext;
    }

    /// <summary>
    /// Runs the context disposal before the base disposal, so the held context is released even if
    /// the base Dispose later returns early.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        var disposeContext = false;

        // The flag is checked and set under SyncLock so that, with concurrent or repeated Dispose
        // calls, only the first caller disposes the context; the call itself runs outside the
        // lock.
        using (var _ = TimedLocker.Lock(this.SyncLock, true))
        {
            if (!HasDisposedContext)
            {
                HasDisposedContext = true;
                disposeContext = true;
            }
        }

        if (disposeContext)
        {
            HeldContext.Dispose();
        }

        base.Dispose(disposing);
    }

    private bool HasDisposedContext { get; set; }

    private ICaseContext HeldContext { get; }
}

/// <summary>
///     Like <see cref="ExecutionToken" />, but holds a reference to its <see cref="OblaRo.Services.ICaseContext" />. Needed
///     for operations that invoke one or
///     more nested asynchronous operations.
/// </summary>
public class CaseScopedExecutionToken : ExecutionToken
{
    public CaseScopedExecutionToken(ICaseContext caseContext)
    {
        CaseContext = caseContext;
    }


    public CaseScopedExecutionToken(IExecutionTokenSource source, ICaseContext caseContext)
        : base(source)
    {
        CaseContext = caseContext;
    }

    public ICaseContext CaseContext { get; }
}

public class ExecutionToken : Disposable
{
    /// <summary>
    /// Shared by all tokens; Interlocked.Increment gives ids 1, 2, 3 and so on with no duplicates
    /// across threads.
    /// </summary>
    private static long _autoId;

    protected readonly object SyncLock = new();

    public ExecutionToken()
    {
        TokenId = Interlocked.Increment(ref _autoId);
        CancellationTokenSource = new CancellationTokenSource();
    }

    public ExecutionToken(IExecutionTokenSource operation)
        : this()
    {
        Source = operation;
    }

    private CancellationTokenSource CancellationTokenSource { get; }

    public IExecutionTokenSource Source { get; }

    public bool IsCancellationRequested => CancellationTokenSource.IsCancellationRequested;

    public CancellationToken CancellationToken => CancellationTokenSource.Token;

    public long TokenId { get; }

    /// <summary>
    /// Used as a concurrent set: only the keys matter, and each value is null.
    /// </summary>
    private ConcurrentDictionary<IWork, object> ActiveTasksInternal { get; } = new();

    public new bool IsDisposed => base.IsDisposed;

    public string OperationName => Source?.Name ?? GetType().Name;

    /// <summary>
    /// A token with no Source falls back to SynchronousDispatcher.Default.
    /// </summary>
    public IDispatcher Dispatcher => Source?.Dispatcher ?? SynchronousDispatcher.Default;

    public bool IsActive => !IsDisposed && !IsCancellationRequested;

    /// <summary>
    /// Becomes false as soon as cancellation is requested, even while work is still registered,
    /// which lets Dispose's Guard check pass after a cancel.
    /// </summary>
    public bool IsInUse => !IsCancellationRequested && ActiveTasksInternal.Count > 0;

    public override string ToString()
    {
        var threadId = Thread.CurrentThread.ManagedThreadId;
        return this.ToDiagnostic(TokenId, threadId, Source?.Name);
    }

    public void ThrowIfCancellationRequested()
    {
        try
        {
            CancellationToken.ThrowIfCancellationRequested();
        }
        catch (ObjectDisposedException)
        {
            _ = IsCancellationRequested;
        }
    }

    /// <summary>
    /// The dispose in the finally block also runs on the early return taken when the token is
    /// already disposed. Returns true when Cancel ran or threw OperationCanceledException, and
    /// false if the token was disposed or the source threw ObjectDisposedException.
    /// </summary>
    public bool TryCancel(bool dispose = false)
    {
        try
        {
            if (IsDisposed)
            {
                return false;
            }

            CancellationTokenSource.Cancel();
            return true;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
        catch (ObjectDisposedException)
        {
        }
        finally
        {
            if (dispose)
            {
                Dispose();
            }
        }

        return false;
    }

    public virtual void RegisterWork(IWork task)
    {
        // Registering the same work twice leaves a single entry, because TryAdd does not overwrite
        // an existing key.
        ActiveTasksInternal.TryAdd(task, null);
        Source?.WorkList.AddActiveWork(task);
    }

    public virtual void UnregisterWork(IWork task)
    {
        ActiveTasksInternal.TryRemove(task, out _);
        Source?.WorkList.RemoveActiveWork(task);
    }

    protected override void Dispose(bool disposing)
    {
        // Runs before the disposed check, so it also applies to repeated Dispose calls.
        Guard.IsFalse(IsInUse);

        if (!disposing || IsDisposed)
        {
            return;
        }

        base.Dispose(disposing);

        Source?.DestroyToken(this);

        // Disposed last so that CancellationToken can still be read while Source.DestroyToken
        // runs; reading Token after this point throws ObjectDisposedException.
        CancellationTokenSource.Dispose();
    }
}
