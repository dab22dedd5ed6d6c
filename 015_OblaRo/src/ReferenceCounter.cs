using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Utils;

namespace OblaRo;

/// <summary>
/// Provides a threadsafe synchronous helper class for doing reference counting and handling notifications of 0 <-> 1 reference transition. The class gives no guarentee that the reference count does not
/// change if someone else as a reference. You'll need to perform your own syncing if you need to do such tests.
/// </summary>
public class ReferenceCounter : ObservableObject, IReferenceCounter
{
    /// <summary>
    /// Transition states let a remove that arrives during the setup step, or an add that arrives
    /// during the teardown step, be recorded and replayed instead of running a second callback at
    /// the same time.
    /// </summary>
    private enum RefState
    {
        NeverHadReferences,
        NoReferences,
        AddingFirstReference,
        AddingFirstReferenceWithPendingRemove,
        HasReference,
        RemovingLastReference,
        RemovingLastReferenceWithPendingAdd,
    }

    /// <summary>
    /// Guards _refCount and is taken before SyncLock whenever both are held, so the two locks are
    /// always acquired in the same order.
    /// </summary>
    private readonly object _refLock = new();
    private readonly Action<CancellationToken>? _firstReferenceAddedCallback;
    private readonly Action? _lastReferenceRemovedCallback;
    private RefState _refState;
    private int _refCount;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReferenceCounter"/> class. Subclasses should override <see cref="OnFirstReferenceAdded"/> and <see cref="OnLastReferenceRemoved"/>
    /// to provide custom behavior. The added callbacks passed into the this constructor are only used when there are no overrides. With overrides the added callbacks can still be set up after construction and will be used.
    /// </summary>
    public ReferenceCounter()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReferenceCounter"/> class. Subclasses should override <see cref="OnFirstReferenceAdded"/> and <see cref="OnLastReferenceRemoved"/>
    /// to provide custom behavior. The added callbacks passed into the this constructor are only used when there are no overrides. With overrides the added callbacks can still be set up after construction and will be used.
    /// </summary>
    /// <param name="firstReferenceAddedCallback">The first reference added callback.</param>
    /// <param name="lastReferenceRemovedCallback">The last reference removed callback.</param>
    public ReferenceCounter(Action<CancellationToken>? firstReferenceAddedCallback, Action? lastReferenceRemovedCallback)
    {
        _firstReferenceAddedCallback = firstReferenceAddedCallback;
        _lastReferenceRemovedCallback = lastReferenceRemovedCallback;
    }

    /// <summary>
    /// Creates an automatically disposable holder of the reference.
    /// </summary>
    /// <param name="token">The execution token.</param>
    /// <returns>IDisposable.</returns>
    public IDisposable HoldReference(CancellationToken token = default)
    {
        AddReference(token);
        return new DeferredAction(RemoveReference);
    }

    /// <summary>
    /// Tries to hold a reference if any reference currently exists. This will not allocate an additional reference and will return false if the reference count is not currently > 0.
    /// It is the responsibility of the caller to ensure that a true result is disposed to release a reference.
    /// </summary>
    /// <param name="held">If true is returned, contained a disposable that will release the additional reference.</param>
    public bool TryHoldReferenceIfAny([NotNullWhen(true)] out IDisposable? held)
    {
        // Unlocked fast path. A stale non-zero value is rechecked under the lock, so a wrong guess
        // here only costs the lock.
        if (_refCount == 0)
        {
            held = null;
            return false;
        }

        using (_refLock.Lock())
        {
            if (_refCount == 0)
            {
                held = null;
                return false;
            }
            // Only a count already above zero is joined, so no first-reference setup can ever
            // start from here.
            _refCount++;
        }

        held = new DeferredAction(RemoveReference);
        return true;
    }

    /// <summary>
    /// Adds a reference (increments the internal ref count).
    /// This method is mutually exclusive with <see cref="RemoveReference"/>, meaning only one or the other can under way at one time.
    /// Re-entrancy is also not supported within the context of a <see cref="OnFirstReferenceAdded"/> and <see cref="OnLastReferenceRemoved"/> callbacks.
    /// Once AddReference is called no other operations are possible until AddReference() returns (which is after <see cref="OnFirstReferenceAdded"/> completes).
    /// Essentially, the state is performing a transition and not in a normal steady state.
    /// </summary>
    /// <param name="token">The execution token.</param>
    /// <exception cref="InvalidOperationException">In the unlikely event a reference requests comes in while state changes are already underway. This is not simply when the interface is called, but where it is in the stages of add/release. Contact the business layer to request a safe time for synchronous callers. If possible use async instead to reduce the likelihood of such race conditions.</exception>
    public void AddReference(CancellationToken token = default)
    {
        using (_refLock.Lock())
        {
            // Everything after the first <see cref="OnFirstReferenceAdded"/> just devolves to an simple counter.
            if (_refCount > 0)
            {
                // The count is only above zero once the first add has raised it, so later adds
                // never touch the state machine.
                _refCount++;
                return;
            }

            // Because _refCount is decremented before OnLastReferenceRemoved is called, it's possible that a call to AddReference is
            // performed before the operation is complete. Because the previous state in a NoReference state, and the next state AddingFirstReference,
            // it's not certain what a repeated call to AddReference should do. In practice, allowing pass-through may be acceptable but it couldn't be known with certainity.
            // The priority is to continue OnFirstReferenceAdded and remove underway so that has no adverse effects.
            ThrowIfAnyReferences();
            // The state is read under SyncLock so the switch sees the same state that
            // EndRemovingReference sets in its finally block.
            using (SyncLock.Lock())
            {
                switch (_refState)
                {
                    case RefState.RemovingLastReference:
                        // It is possible that a call to reference count is zero, then the process of OnReferenceLost is being performed,
                        // then a call to AddReference is performed. In this case we note that there is a pending add, and
                        // we can allow this execution to return while the original call performs the add once the transition back to 0 finishes.
                        _refState = RefState.RemovingLastReferenceWithPendingAdd;
                        // Returns with the count still at zero. The teardown call raises the count
                        // later and runs the setup step for this caller.
                        return;
                    case RefState.RemovingLastReferenceWithPendingAdd:
                        Guard.Throw(new InvalidOperationException("A pending add reference is already in process."));
                        return;
                    // Any other state, such as AddingFirstReference, means a setup is already
                    // running while the count reads zero, which the machine does not expect.
                    case not RefState.NoReferences and not RefState.NeverHadReferences:
                        Guard.ThrowUnexpected();
                        return;
                }

                _refState = RefState.AddingFirstReference;
                // The count rises before the setup callback, so adds that arrive during setup take
                // the simple counter path.
                _refCount++;
            }

            // Runs inside _refLock, which is re-entrant here because EndAddingReference takes the
            // same lock again in its finally block.
            EndAddingReference(token);
        }
    }

    /// <summary>
    /// Releases a reference (decrements the internal ref count).
    /// This method is mutually exclusive with <see cref="AddReference"/>, meaning only one or the other can under way at one time.
    /// Re-entrancy is also not supported within the context of a <see cref="OnFirstReferenceAdded"/> and <see cref="OnLastReferenceRemoved"/> callbacks.
    /// Once RemoveReference is called no other operations are possible until RemoveReference() returns (which is after <see cref="OnLastReferenceRemoved"/> completes).
    /// </summary>
    /// <exception cref="InvalidOperationException">In the unlikely event a reference requests comes in while state changes are already underway. This is not simply when the interface is called, but where it is in the stages of add/release. Contact the business layer to request a safe time for synchronous callers. If possible use async instead to reduce the likelihood of such race conditions.</exception>
    public void RemoveReference()
    {
        using (_refLock.Lock())
        {
            // Everything after the first <see cref="OnFirstReferenceAdded"/> just devolves to an simple counter.
            if (_refCount > 1)
            {
                // Above one, removal is a plain decrement. Only the transition from one to zero
                // runs the teardown step.
                _refCount--;
                return;
            }
            // A remove at count zero throws here, before any state is changed.
            ThrowIfNoReferences();
            using (SyncLock.Lock())
            {
                switch (_refState)
                {
                    case RefState.AddingFirstReference:
                        // It is possible that a call to reference count is one, then the process of OnReferenceAdded is being performed,
                        // then a call to RemoveReference is performed. In this case we note that there is a pending remove, and
                        // we can allow this execution to return while the original call performs the remove once the transition back to 1 finishes.
                        _refState = RefState.AddingFirstReferenceWithPendingRemove;
                        // The count stays at one. EndAddingReference sees the pending flag, lowers
                        // the count and runs the teardown step once setup finishes.
                        return;
                    case RefState.AddingFirstReferenceWithPendingRemove:
                        Guard.Throw(new InvalidOperationException("A pending removal of the last reference is already in process."));
                        return;
                    case not RefState.HasReference:
                        Guard.ThrowUnexpected();
                        return;
                }

                _refState = RefState.RemovingLastReference;
                // The count drops before the teardown callback runs. An add that arrives during
                // teardown then sees zero and becomes a pending add.
                _refCount--;
            }

            EndRemovingReference();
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
    /// <param name="token">The execution token.</param>
    protected virtual void OnFirstReferenceAdded(CancellationToken token)
    {
        _firstReferenceAddedCallback?.Invoke(token);
    }

    /// <summary>
    /// Override this method to to do something when the all references are lost. This unconditionally forwards to the last reference removed callback delegate.
    /// <br/>
    /// <b>Notes</b>
    /// <br/>
    /// <br/><see cref="OnLastReferenceRemoved"/> needs to silently protect against stuff like this: <c>BeginNotifySuspensionScope(false);</c>
    /// Suspend the potential first reference added notification and you can await too.
    /// This is because async code can return to compatible lower stack frames because of task yields.
    /// </summary>
    protected virtual void OnLastReferenceRemoved()
    {
        _lastReferenceRemovedCallback?.Invoke();
    }

    /// <summary>
    /// Throws an exception if the ref count is zero.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the ref count is zero.</exception>
    protected void ThrowIfNoReferences()
    {
        if (_refCount <= 0)
        {
            throw new InvalidOperationException("This operation cannot be performed while no references are assigned.");
        }
    }

    /// <summary>
    /// Throws an invalid operation exception if the specified ref count is greater than zero.
    /// </summary>
    /// <exception cref="InvalidOperationException">If the ref count is greater than zero.</exception>
    protected void ThrowIfAnyReferences()
    {
        if (_refCount > 0)
        {
            Guard.Throw(new InvalidOperationException("This operation cannot be performed while references are assigned."));
        }
    }

    private void EndAddingReference(CancellationToken token)
    {
        // Set under the lock but acted on after it is released, so the chained teardown does not
        // run while SyncLock is held.
        bool retryAsRemove = false;
        bool added = false;
        try
        {
            ThrowIfNoReferences();
            // Property-change notifications are held back while the callback runs. The scope is
            // disposed before the state is updated.
            using (BeginNotifySuspensionScope(false))
            {
                OnFirstReferenceAdded(token);
            }

            added = true;
        }
        finally
        {
            // The finally block runs even if the callback throws, so the state always leaves
            // AddingFirstReference and a pending remove is not lost.
            using (_refLock.Lock())
            using (SyncLock.Lock())
            {
                switch (_refState)
                {
                    case RefState.AddingFirstReference:
                        if (added)
                        {
                            _refState = RefState.HasReference;
                        }
                        else
                        {
                            // The setup step threw, so the caller holds nothing and the count
                            // returns to zero.
                            _refState = RefState.NoReferences;
                            _refCount--;
                        }
                        break;
                    case RefState.AddingFirstReferenceWithPendingRemove:
                        _refState = RefState.RemovingLastReference;
                        // Applies the remove that was deferred during setup, for example a count
                        // of one becomes zero.
                        _refCount--;
                        retryAsRemove = true;
                        break;
                    default:
                        // An unexpected state is forced to a steady state before the throw, so
                        // later calls are not stuck in a transition state.
                        _refState = RefState.HasReference;
                        Guard.ThrowUnexpected();
                        break;
                }
            }

            if (retryAsRemove)
            {
                EndRemovingReference();
            }
        }
    }

    private void EndRemovingReference()
    {
        // Mirrors retryAsAdd. A pending add recorded during teardown becomes a fresh setup step
        // once the state is settled.
        bool retryAsAdd = false;
        try
        {
            ThrowIfAnyReferences();
            using (BeginNotifySuspensionScope(false))
            {
                OnLastReferenceRemoved();
            }
        }
        finally
        {
            using (_refLock.Lock())
            using (SyncLock.Lock())
            {
                switch (_refState)
                {
                    case RefState.RemovingLastReference:
                        _refState = RefState.NoReferences;
                        break;
                    case RefState.RemovingLastReferenceWithPendingAdd:
                        _refState = RefState.AddingFirstReference;
                        // Applies the add that was deferred during teardown, which is then
                        // completed by a fresh EndAddingReference call.
                        _refCount++;
                        retryAsAdd = true;
                        break;
                    default:
                        _refState = RefState.NoReferences;
                        Guard.ThrowUnexpected();
                        break;
                }
            }

            if (retryAsAdd)
            {
                // The token of the deferred add is not kept, so the replayed setup step runs
                // without cancellation.
                EndAddingReference(default);
            }
        }
    }
}

/// <summary>
/// A collection of extensions for reference counters.
/// </summary>
public static class ReferenceCounterExtensions
{
    /// <summary>
    /// Determines if there is at least one hold on this reference counter.
    /// </summary>
    /// <param name="r">The reference counter.</param>
    /// <returns><c>True</c> if there is at least one hold on the reference counter.</returns>
    public static bool HasReference(this IReferenceCounter r)
    {
        // Takes and releases a temporary hold, so the check goes through the same locked test as
        // real holders.
        if (r != null && r.TryHoldReferenceIfAny(out var held))
        {
            held.Dispose();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Determines if there is at least one hold on this reference counter.
    /// </summary>
    /// <param name="r">The reference counter.</param>
    /// <returns><c>True</c> if there is at least one hold on the reference counter.</returns>
    public static bool HasReference(this IReferenceCounterAsync r)
    {
        if (r != null && r.TryHoldReferenceIfAny(out var held))
        {
            // Release is fire-and-forget. Faults are handed to HandleFaulted and the result does
            // not wait for the release.
            held.DisposeAsync().HandleFaulted(LogAspect.Tasks_BackgroundOperation);
            return true;
        }

        return false;
    }
}
