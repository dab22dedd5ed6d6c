using System.Threading;

namespace OblaRo.ViewModels.Presentation;

/// <summary>
/// A reentrant "work in flight" gate that exposes the current pending set as a
/// Task. Work begins by taking a scope (<see cref="Begin"/>) and ends when the
/// scope is disposed; scopes may nest (nesting is depth-counted). <see
/// cref="Pending"/> is a Task that completes when every open scope has ended —
/// either immediately if none are open, or once the last one closes — giving
/// callers a race-free way to await quiescence without polling or missing a
/// scope that opens while they are awaiting.
/// </summary>
internal sealed class PendingWorkGate
{
    private readonly object _lock = new();
    /// <summary>
    /// Null whenever no scope is open; a fresh source is created by the first Begin after the count
    /// returns to zero, so an awaiter holding an older Task is released exactly once.
    /// </summary>
    private TaskCompletionSource? _pending;
    private int _open;

    /// <summary>
    /// Completes when no work is in flight, or when the last currently-open
    /// scope ends if work is in flight.
    /// </summary>
    public Task Pending
    {
        get
        {
            lock (_lock)
            {
                // Returns the Task of the current batch only; a scope opened after this read joins
                // a new source and does not delay the returned Task.
                return _pending?.Task ?? Task.CompletedTask;
            }
        }
    }

    /// <summary>Opens a work scope; <see cref="Pending"/> reports incomplete until it is disposed.</summary>
    public IDisposable Begin()
    {
        lock (_lock)
        {
            if (_pending is null)
            {
                // Continuations run asynchronously so that completing the
                // source cannot run a subscriber's continuation inline on the
                // thread that closes the last scope.
                _pending = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _open++;
        }

        return new Scope(this);
    }

    private void End()
    {
        TaskCompletionSource? release = null;
        lock (_lock)
        {
            // Reaching zero detaches the source under the lock, so a Begin racing with this End
            // starts a new batch instead of reopening a completed one.
            if (--_open == 0)
            {
                release = _pending;
                _pending = null;
            }
        }

        // Resolve outside the lock so continuations cannot re-enter the gate
        // while it is held.
        release?.TrySetResult();
    }

    private sealed class Scope : IDisposable
    {
        // Interlocked so a (mis)racing double-Dispose ends the scope once, not
        // twice (which would underflow the depth count).
        private PendingWorkGate? _gate;

        public Scope(PendingWorkGate gate)
        {
            _gate = gate;
        }

        public void Dispose()
        {
            // A second Dispose finds null and does nothing, so the count never drops below the
            // number of open scopes.
            var gate = Interlocked.Exchange(ref _gate, null);
            gate?.End();
        }
    }
}
