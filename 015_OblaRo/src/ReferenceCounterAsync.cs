using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Provides an asynchronous mutually exclusive reference counter class that is safe in the context of activity instantiation lifetime management.
/// <br/>
/// - <see cref="AddReference(CancellationToken)"/> completes only <b>after</b> the <see cref="OnFirstReferenceAdded"/> callback(s) have completed.
/// <br/>
/// - <see cref="RemoveReference"/> completes only <b>after</b> the <see cref="OnLastReferenceRemoved"/> callback(s) have completed.
/// </summary>
public class ReferenceCounterAsync : ObservableObject, IReferenceCounterAsync
{
    private readonly Func<IExecutionStatus, Task>? _firstReferenceAddedCallback;
    private readonly Func<Task>? _lastReferenceRemovedCallback;
    private readonly object _refLock = new();
    private int _refCount;
    /// <summary>
    /// Counts callers that have passed the locked entry check but have not yet changed _refCount,
    /// so tests made in the meantime still see them.
    /// </summary>
    private int _pendingAdds;
    private int _pendingRemoves;
    /// <summary>
    /// Present only while a first-reference setup is running. Later adders await it, and the field
    /// is cleared when setup ends.
    /// </summary>
    private TaskCompletionSource? _addFirstTcs;
    private TaskCompletionSource? _removeLastTcs;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReferenceCounterAsync"/> class. By default subclasses should override <see cref="OnFirstReferenceAdded(IExecutionStatus)"/> and <see cref="OnLastReferenceRemoved"/>
    /// to provide custom behavior. The added callbacks passed into the this constructor are only used when there are no overrides. With overrides the added callbacks can still be set up after construction and will be used.
    /// </summary>
    public ReferenceCounterAsync()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReferenceCounterAsync"/> class. Subclasses should override <see cref="OnFirstReferenceAdded(IExecutionStatus)"/> and <see cref="OnLastReferenceRemoved"/>
    /// to provide custom behavior. The added callbacks passed into the this constructor are only used when there are no overrides. With overrides the added callbacks can still be set up after construction and will be used.
    /// </summary>
    /// <param name="firstReferenceAddedCallback">The first reference added callback.</param>
    /// <param name="lastReferenceRemovedCallback">The last reference removed callback.</param>
    public ReferenceCounterAsync(Func<IExecutionStatus, Task>? firstReferenceAddedCallback, Func<Task>? lastReferenceRemovedCallback)
    {
        _firstReferenceAddedCallback = firstReferenceAddedCallback;
        _lastReferenceRemovedCallback = lastReferenceRemovedCallback;
    }

    /// <summary>
    /// Tries to hold a reference if any reference currently exists. This will not allocate an additional reference and will return false if the reference count is not currently > 0.
    /// <br/>It is the responsibility of the caller to ensure that a true result is disposed to release a reference.
    /// </summary>
    /// <param name="held">The reference that was held.</param>
    /// <returns>If the currently ref hold is active. No hold is taken while the first reference is being added or the last reference is being removed.</returns>
    public bool TryHoldReferenceIfAny(out IAsyncDisposable? held)
    {
        held = null;
        if (_refCount == 0)
        {
            return false;
        }

        using (_refLock.Lock())
        {
            if (_refCount == 0)
            {
                return false;
            }

            // No hold is joined while setup or teardown is in flight. During teardown the count
            // can still read one even though it is about to reach zero.
            if (_addFirstTcs is { Task.IsCompleted: false })
            {
                return false;
            }

            if (_removeLastTcs?.Task.IsCompleted == false)
            {
                return false;
            }
            _refCount++;
        }

        held = new DeferredActionAsync(RemoveReference);
        return true;
    }

    /// <summary>
    /// Adds a reference (increments the internal ref count).
    /// If this is the first ref addition no other reference change callback operations are possible until the task completes (after <see cref="OnFirstReferenceAdded"/> completes).
    /// </summary>
    /// <param name="token">The execution token.</param>
    /// <returns>The task object to observe state.</returns>
    /// <exception cref="OperationCanceledException"><paramref name="token"/> was canceled.</exception>
    public Task AddReference(CancellationToken token = default)
    {
        // A default token maps to ExecutionStatus.None and avoids wrapping a token that can never
        // be canceled.
        return AddReference(token == default ? ExecutionStatus.None : new ExecutionStatus(token));
    }

    /// <summary>
    /// Adds a reference (increments the internal ref count).
    /// If this is the first ref addition no other reference change callback operations are possible until the task completes (after <see cref="OnFirstReferenceAdded"/> completes).
    /// </summary>
    /// <param name="status">The execution status.</param>
    /// <returns>The task object to observe state.</returns>
    /// <exception cref="OperationCanceledException"><paramref name="status"/> was canceled.</exception>
    public async Task AddReference(IExecutionStatus status)
    {
        TaskCompletionSource? mine = null;
        Task? addFirstTask;
        Task? removeLastTask;
        bool counted = false;

        using (_refLock.Lock())
        {
            status.ThrowIfCancellationRequested();

            addFirstTask = _addFirstTcs?.Task;
            removeLastTask = _removeLastTcs?.Task;
            // Only one caller becomes the setup owner. A concurrent caller sees _addFirstTcs
            // already set and waits on it instead.
            if (addFirstTask == null && (_refCount == 0 || removeLastTask is { IsCompleted: false }))
            {
                // first ref
                _addFirstTcs = mine = new TaskCompletionSource();
            }
            else
            {
                // A non-first add needs an existing or in-flight reference. If the count is zero
                // and a teardown is in progress, this throws instead of queueing.
                if (_refCount + _pendingAdds <= 0)
                {
                    throw new ReferenceRequiredException();
                }
            }

            _pendingAdds++;
        }

        if (mine == null)
        {
            try
            {
                if (addFirstTask != null)
                {
                    await addFirstTask;
                }
            }
            catch (Exception ex)
            {
                using (_refLock.Lock())
                {
                    _pendingAdds--;
                }
                status.ThrowIfCancellationRequested();

                // A canceled setup leaves no reference, so the call retries from the start and may
                // become the new setup owner.
                if (ex is OperationCanceledException)
                {
                    await AddReference(status);
                    return;
                }
                throw;
            }

            using (_refLock.Lock())
            {
                _pendingAdds--;
                // Waiters raise the count only after the owner's setup has finished, so the count
                // never includes setup that has not completed.
                _refCount++;
            }
        }
        else
        {
            try
            {
                status.ThrowIfCancellationRequested();
                try
                {
                    if (removeLastTask != null)
                    {
                        await removeLastTask;
                    }
                }
                catch
                {
                    // A failed or canceled teardown becomes a cancellation, so the callers' catch
                    // paths treat it alike and clean up the same way.
                    throw new OperationCanceledException();
                }

                status.ThrowIfCancellationRequested();
                await OnFirstReferenceAdded(status);

                // note this is the only change count that is synchnously done on the first ref acq
                // this is because there was a prior test to determine if there was _any_ references available
                // e.g. _refCount > _peningRemoves. For subsequent references it's always over the top and there's
                // no utility in taking a critical path exclusive lock for that test.
                using (_refLock.Lock())
                {
                    _pendingAdds--;
                    _refCount++;
                    counted = true;
                    // Clears the task only if it is still this call's task, so a newer owner's
                    // task is never removed.
                    if (_addFirstTcs == mine)
                    {
                        _addFirstTcs = null;
                    }
                }

                await AfterFirstReferenceAdded(status);
                // Waiters are released only after AfterFirstReferenceAdded, although the count was
                // already raised under the lock above.
                mine.TrySetResult();
            }
            catch (OperationCanceledException)
            {
                using (_refLock.Lock())
                {
                    if (counted) { _refCount--; } else { _pendingAdds--; }
                    if (_addFirstTcs == mine)
                    {
                        _addFirstTcs = null;
                    }
                }

                mine.TrySetCanceled();
                throw;
            }
            catch (Exception ex)
            {
                using (_refLock.Lock())
                {
                    if (counted) { _refCount--; } else { _pendingAdds--; }
                    if (_addFirstTcs == mine)
                    {
                        _addFirstTcs = null;
                    }
                }

                mine.TrySetException(ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Releases a reference (decrements the internal ref count).
    /// If this is the last ref release no other reference change callback operations are possible until the task completes (after <see cref="OnLastReferenceRemoved"/> completes).
    /// </summary>
    /// <exception cref="OperationCanceledException">The token was canceled.</exception>
    public async Task RemoveReference()
    {
        TaskCompletionSource? mine = null;
        Task? addFirstTask = null;
        Task? removeLastTask = null;

        using (_refLock.Lock())
        {
            addFirstTask = _addFirstTcs?.Task;
            removeLastTask = _removeLastTcs?.Task;

            // Only when the count less the pending removes is exactly one does this call
            // become the teardown owner.
            if (removeLastTask is null && _refCount - _pendingRemoves == 1)
            {
                // last ref
                _removeLastTcs = mine = new TaskCompletionSource();
            }
            else
            {
                // Rejects a remove when the pending removes already use up every counted
                // reference. For example, a count of 2 with 2 pending removes throws.
                if (_refCount - _pendingRemoves <= 0)
                {
                    throw new ReferenceRequiredException();
                }
            }

            _pendingRemoves++;
        }

        if (mine == null)
        {
            try
            {
                if (removeLastTask != null)
                {
                    // Non-last removers wait for any teardown in progress before taking their
                    // decrement.
                    await removeLastTask;
                }
            }
            catch
            {
                using (_refLock.Lock())
                {
                    _pendingRemoves--;
                }
                throw;
            }

            using (_refLock.Lock())
            {
                _pendingRemoves--;
                _refCount--;
            }
            return;
        }

        try
        {
            try
            {
                if (addFirstTask != null)
                {
                    // Teardown waits for a setup in progress so the two callbacks never overlap. A
                    // setup failure turns into cancellation.
                    await addFirstTask;
                }
            }
            catch
            {
                throw new OperationCanceledException();
            }

            await OnLastReferenceRemoved();

            using (_refLock.Lock())
            {
                if (_removeLastTcs == mine)
                {
                    _removeLastTcs = null;
                }
                // The count drops only after the teardown callback. TryHoldReferenceIfAny refuses
                // while _removeLastTcs is incomplete, so the count of one is never joined in the
                // meantime.
                _refCount--;
                _pendingRemoves--;
            }

            mine.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            using (_refLock.Lock())
            {
                if (_removeLastTcs == mine)
                {
                    _removeLastTcs = null;
                }
                // On failure the count is not lowered, so the reference stays held and the remove
                // can be tried again.
                _pendingRemoves--;
            }

            mine.TrySetCanceled();
            throw;
        }
        catch (Exception ex)
        {
            using (_refLock.Lock())
            {
                if (_removeLastTcs == mine)
                {
                    _removeLastTcs = null;
                }
                _pendingRemoves--;
            }

            mine.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Override this method to to do something when the first reference is added. This unconditionally forwards to the first reference added callback delegate.
    /// <br/>
    /// <b>Notes</b>
    /// <br/>
    /// <br/>Suspend the first reference added notification around any awaits inside of <see cref="OnFirstReferenceAdded"/> if the notification would be unexpected because of other internal notifications exposed in the <see cref="ObservableObject.RaiseNotifyPropertyChanged"/> override.
    /// This is because async code can return to compatible lower stack frames because of task yields. <c>BeginNotifySuspensionScope(false);</c>
    /// </summary>
    /// <param name="status">The operation status.</param>
    /// <returns>A task object to await.</returns>
    protected virtual Task OnFirstReferenceAdded(IExecutionStatus status)
    {
        return _firstReferenceAddedCallback?.Invoke(status) ?? Task.CompletedTask;
    }

    /// <summary>
    /// Override this method to to do something after the notification thread leaves <see cref="OnFirstReferenceAdded"/>. This is the same thread except the caller in this case really should assume it is
    /// because of how the suspension works.
    /// </summary>
    /// <param name="status">The operation status.</param>
    /// <returns>A task object to await.</returns>
    protected virtual Task AfterFirstReferenceAdded(IExecutionStatus status)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Override this method to to do something when the all references are lost. This unconditionally forwards to the last reference removed callback delegate.
    /// <br/>
    /// <b>Notes</b>
    /// <br/>
    /// <br/><c>OnLastReferenceLost needs to silently protect against stuff like this:</c> <c>BeginNotifySuspensionScope(false);</c> to suspend the potential first reference added notification and you can await too.
    /// This is because async code can return to compatible lower stack frames because of task yields.
    /// </summary>
    /// <returns>A task object to await.</returns>
    protected virtual Task OnLastReferenceRemoved()
    {
        return _lastReferenceRemovedCallback?.Invoke() ?? Task.CompletedTask;
    }
}

/// <summary>
/// Exception thrown by <see cref="ReferenceCounterAsync"/> when an operation requires a reference but none is available.
/// </summary>
public class ReferenceRequiredException : InvalidOperationException
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ReferenceRequiredException"/> class.
    /// </summary>
    public ReferenceRequiredException()
        : base("This operation requires a reference.")
    {
    }
}
