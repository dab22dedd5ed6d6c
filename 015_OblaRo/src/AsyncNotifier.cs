using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Utils;

namespace OblaRo;

public class AsyncNotifier
{
    // Int allows Interlocked operations for thread-safe increment/decrement
    // Count > 0 = currently synchronizing, Count = 0 = not synchronizing
    private int _synchronizationRequests;
    // Supports nested suspension scopes (counter pattern like _synchronizationRequests)
    // Count > 0 = suspended (queued), Count = 0 = active (processing)
    private int _suspensions;
    private readonly object _syncRoot = new();
    private List<NotifierOperation>? _suspended;
    private List<NotifyThrottler>? _throttled;

    public AsyncNotifier(ISender sender)
    {
        IsNotifying = true;
        Sender = sender;
    }

    public ISender Sender { get; }

    public bool IsNotifying { get; set; }

    public bool IsNotifyingSynchronously => _synchronizationRequests > 0;

    public bool IsNotifySuspended => _suspensions > 0;

    /// <summary>
    /// Invokes the action as a notification; while notifications are suspended it is queued
    /// until they resume
    /// </summary>
    /// <param name="action">The action to invoke</param>
    public Task Invoke(Action action)
    {
        var s = new ActionNotifierOperation(Sender, action);
        return NotifyOrSuspend(s);
    }

    /// <summary>
    /// Invokes the async action as a notification; while notifications are suspended it is queued
    /// until they resume
    /// </summary>
    /// <param name="asyncAction">The async action to invoke</param>
    public Task Invoke(Func<Task> asyncAction)
    {
        var s = new ActionNotifierOperation(Sender, asyncAction);
        return NotifyOrSuspend(s);
    }

    public Task InvokeThrottled(Action action, int milliseconds = 100, bool waitIfNonePending = false)
    {
        // A zero or negative interval turns off throttling, and the action is invoked through the
        // normal suspension-aware path.
        if (milliseconds <= 0)
        {
            // No throttling - execute immediately
            return Invoke(action);
        }

        var buffer = TimeSpan.FromMilliseconds(milliseconds);
        var s = new ActionNotifierOperation(Sender, action);
        return NotifyThrottled(s, buffer, waitIfNonePending);
    }

    public Task InvokeThrottled(Func<Task> asyncAction, int milliseconds = 100, bool waitIfNonePending = false)
    {
        if (milliseconds <= 0)
        {
            // No throttling - execute immediately
            return Invoke(asyncAction);
        }

        var buffer = TimeSpan.FromMilliseconds(milliseconds);
        var s = new ActionNotifierOperation(Sender, asyncAction);
        return NotifyThrottled(s, buffer, waitIfNonePending);
    }

    public Task InvokeThrottled<TArg>(
        TArg arg,
        Func<TArg, Task> asyncAction,
        int milliseconds = 100,
        bool waitIfNonePending = false)
        where TArg : class, ICanCoalesceValue<TArg>
    {
        // This path is unthrottled, so the argument is not coalesced with other pending calls.
        if (milliseconds <= 0)
        {
            // No throttling - execute immediately
            return Invoke(() => asyncAction(arg));
        }

        var buffer = TimeSpan.FromMilliseconds(milliseconds);
        var s = new ActionNotifierOperation<TArg>(Sender, arg, asyncAction);
        return NotifyThrottled(s, buffer, waitIfNonePending);
    }

    public Task InvokeThrottled<TArg>(TArg arg, Action<TArg> action, int milliseconds = 100, bool waitIfNonePending = false)
        where TArg : class, ICanCoalesceValue<TArg>
    {
        if (milliseconds <= 0)
        {
            // No throttling - execute immediately
            return Invoke(() => action(arg));
        }

        var buffer = TimeSpan.FromMilliseconds(milliseconds);
        var s = new ActionNotifierOperation<TArg>(Sender, arg, action);
        return NotifyThrottled(s, buffer, waitIfNonePending);
    }

    /// <summary>
    /// Increments the suspension count. Each call to AddSuspension must be paired with a call to RemoveSuspension.
    /// Notifications are suspended while the count is greater than zero.
    /// </summary>
    public void AddSuspension()
    {
        lock (_syncRoot)
        {
            _suspensions++;
        }
    }

    /// <summary>
    /// Decrements the suspension count. When the count reaches zero, all operations are executed in older to new;
    /// for any that have the same Kind for the same sender, they are merged into a single notification
    /// using the operation's Value... for example, PropertyChanged will only occur once for the same property
    /// name and
    /// CollectionChanged will only occur after all operations in the accumulated
    /// list have been enumerated and merged into the single event.
    /// </summary>
    public void RemoveSuspension()
    {
        // Operations are copied out under the lock and notified outside it, so handlers that
        // suspend or raise again cannot deadlock on _syncRoot.
        List<NotifierOperation>? toNotify = null;
        lock (_syncRoot)
        {
            _suspensions--;
            if (_suspensions > 0)
            {
                return;
            }

            // Reaching zero is expected here; a call without a matching AddSuspension drops the
            // count below zero and fails this guard.
            Guard.IsTrue(_suspensions == 0);
            if (_suspended == null || _suspended.Count == 0)
            {
                return;
            }

            toNotify = new List<NotifierOperation>(_suspended);
            _suspended.Clear();
        }

        Guard.IsNotNull(toNotify);
        // Equivalent operations are reduced to the first one queued; for example, 1000
        // PropertyChanged operations for one property become a single notification.
        Coalesce(toNotify);
        // Handle faulted tasks to prevent unobserved exceptions logging
        Task.WhenAll(toNotify.SelectToArray(n => NotifyOrSuspend(n, true))).HandleFaulted(LogAspect.Tasks_BackgroundOperation);
    }

    /// <summary>
    /// The returned scope calls RemoveSuspension when disposed, so the suspensions are balanced by
    /// disposing each scope exactly once.
    /// </summary>
    public NotifySuspensionScope BeginSuspensionScope()
    {
        AddSuspension();
        _ = Sender; // seems odd, but this is a netstandard 1.3 issue getting a value... usually works, but not here
        return new NotifySuspensionScope(RemoveSuspension);
    }

    /// <summary>
    /// This has no matching decrement, so notifications stay synchronous for the life of this
    /// instance.
    /// </summary>
    public void SynchronizeNotificationsPermanently()
    {
        Interlocked.Increment(ref _synchronizationRequests);
    }

    /// <summary>
    /// Disposing the scope undoes this increment; scopes can be nested and synchronous mode lasts
    /// until all have ended.
    /// </summary>
    public NotifySynchronizationScope BeginSynchronizationScope()
    {
        Interlocked.Increment(ref _synchronizationRequests);
        return new NotifySynchronizationScope(() => Interlocked.Decrement(ref _synchronizationRequests));
    }

    public override string ToString()
    {
        return $"{{{GetType()} ({Sender})}}";
    }

    /// <summary>
    /// With ignoreSuspensions set, the event bypasses the suspension queue and goes straight to the
    /// main thread; otherwise it follows the normal suspended or queued path.
    /// </summary>
    public Task RaisePropertyChanged(bool ignoreSuspensions, PropertyChangedEventArgs e)
    {
        // Used when a property is raised per an event (my bindable base raises for every event raised
        // from a source object). Since raising the event is more important than stalling due to a suspension,
        // raise even when no notifications are queued for suspension
        try
        {
            if (!ignoreSuspensions)
            {
                RaisePropertyChanged(e);
                return Task.CompletedTask;
            }

            // Ignore suspensions for direct events raised from object properties, 
            // they are likely more important, synchronously, sooner (i.e. visible
            // workflow)
            var handler = Sender.PropertyChanged;
            if (handler == null || !IsNotifying)
            {
                return Task.CompletedTask;
            }

            return RaiseOnMainThread(handler, Sender, e);
        }
        catch (OperationCanceledException)
        {
            // Exceptions become a canceled or faulted task rather than being thrown, so callers
            // always receive a Task.
            return Task.FromCanceled(new CancellationToken(true));
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public Task RaisePropertyChanged(PropertyChangedEventArgs e, bool synchronous = false)
    {
        var handler = Sender.PropertyChanged;
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        return RaisePropertyChangedInternal(e, synchronous);
    }

    public Task RaiseEvent(NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventArgs e,
        bool synchronous = false)
    {
        // Collection events require the sender to implement INotifyCollectionChanged.
        Guard.IsOfType<INotifyCollectionChanged>(Sender);
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        return RaiseCollectionChangedInternal(handler, e, synchronous);
    }

    public Task RaiseEvent(EventHandler handler, bool synchronous = false)
    {
        return RaiseEvent(handler, EventArgs.Empty, synchronous);
    }

    public Task RaiseEvent(EventHandler handler, EventArgs e, bool synchronous = false)
    {
        return RaiseEvent(handler, e, null, synchronous);
    }

    public Task RaiseEvent(EventHandler handler, EventArgs e, object? sender, bool synchronous = false)
    {
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        sender ??= Sender;
        // The multicast delegate is split into its separate handlers, which are then combined into
        // one action.
        var handlers = handler.GetInvocationList().Cast<EventHandler>()
            .ToArray();
        if (handlers.Length == 0)
        {
            return Task.CompletedTask;
        }

        var action = handlers.ToAction(sender, e);
        return RaiseEventInternal(e, null, action, synchronous);
    }

    public Task RaiseEvent<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e, bool synchronous = false)
        where TEventArgs : EventArgs
    {
        return RaiseEvent(handler, e, null, synchronous);
    }

    public Task RaiseEvent<TEventArgs>(EventHandler<TEventArgs> handler, TEventArgs e, object? sender,
        bool synchronous = false) where TEventArgs : EventArgs
    {
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        sender ??= Sender;
        var handlers = handler.GetInvocationList().Cast<EventHandler<TEventArgs>>()
            .ToArray();
        if (handlers.Length == 0)
        {
            return Task.CompletedTask;
        }

        var action = handlers.ToAction(sender, e);
        return RaiseEventInternal(e, null, action, synchronous);
    }

    public Task RaiseEvent(AsyncEventHandler handler)
    {
        return RaiseEvent(handler, EventArgs.Empty);
    }

    public Task RaiseEvent(AsyncEventHandler handler, EventArgs e)
    {
        return RaiseEvent(handler, e, null);
    }

    public Task RaiseEvent(AsyncEventHandler handler, EventArgs e, object? sender)
    {
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        sender ??= Sender;
        var handlers = handler.GetInvocationList().Cast<AsyncEventHandler>()
            .ToArray();
        if (handlers.Length == 0)
        {
            return Task.CompletedTask;
        }

        var action = handlers.ToAction(sender, e);
        return RaiseAsyncEventInternal(action);
    }

    public Task RaiseEvent<TEventArgs>(AsyncEventHandler<TEventArgs> handler, TEventArgs e)
        where TEventArgs : EventArgs
    {
        return RaiseEvent(handler, e, null);
    }

    public Task RaiseEvent<TEventArgs>(AsyncEventHandler<TEventArgs> handler, TEventArgs e, object? sender)
        where TEventArgs : EventArgs
    {
        if (!IsNotifying || handler == null)
        {
            return Task.CompletedTask;
        }

        sender ??= Sender;
        var handlers = handler.GetInvocationList().Cast<AsyncEventHandler<TEventArgs>>()
            .ToArray();
        if (handlers.Length == 0)
        {
            return Task.CompletedTask;
        }

        var action = handlers.ToAction(sender, e);
        return RaiseAsyncEventInternal(action);
    }

    public Task OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));

    // ReSharper disable once UnusedMember.Global
    public bool SetProperty<T>(ref T field, T newValue, [CallerMemberName] string? propertyName = null)
    {
        return SetPropertyInternal(ref field, newValue, out _, false, propertyName);
    }

    public bool SetProperty<T>(ref T field, T newValue, bool suppressPropertyChanged, [CallerMemberName] string? propertyName = null)
        => SetPropertyInternal(ref field, newValue, out _, suppressPropertyChanged, propertyName);

    // ReSharper disable once UnusedMember.Global
    public bool SetProperty<T>(
        // ReSharper disable once RedundantAssignment
        ref T field, T newValue, out T oldValue, bool suppressPropertyChanged = false,
        [CallerMemberName] string? propertyName = null)
    {
        return SetPropertyInternal(ref field, newValue, out oldValue, suppressPropertyChanged, propertyName);
    }

    public bool SetProperty<T>(ref T field, T newValue, out T oldValue, string? propertyName)
        => SetPropertyInternal(ref field, newValue, out oldValue, false, propertyName);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Task RaiseCollectionChangedInternal(
        NotifyCollectionChangedEventHandler handler, NotifyCollectionChangedEventArgs e,
        bool synchronous)
    {
        if (!IsNotifying)
        {
            return Task.CompletedTask;
        }

        // Synchronous raises skip the queue entirely, so they are neither suspended nor coalesced.
        if (synchronous)
        {
            return RaiseOnMainThread(handler, Sender, e, synchronous);
        }

        var s = new CollectionChangedNotifierOperation(Sender, handler, e, synchronous);
        return NotifyOrSuspend(s);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Task RaisePropertyChangedInternal(PropertyChangedEventArgs e, bool synchronous)
    {
        var handler = Sender.PropertyChanged;
        if (handler == null || !IsNotifying)
        {
            return Task.CompletedTask;
        }

        if (synchronous)
        {
            return RaiseOnMainThread(handler, Sender, e, synchronous);
        }

        var s = new PropertyChangedNotifierOperation(Sender, handler, e, synchronous);
        return NotifyOrSuspend(s);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Task RaiseEventInternal(EventArgs e, EventHandler[]? handlers, Action? taskAction, bool synchronous)
    {
        if (!IsNotifying || taskAction == null)
        {
            return Task.CompletedTask;
        }

        if (synchronous)
        {
            // Synchronous raises run the handlers inline on the calling thread, not on the main
            // thread, and they also ignore suspension.
            taskAction?.Invoke();
            return Task.CompletedTask;
        }

        var s = new EventNotifierOperation(Sender, e, handlers, taskAction, synchronous);
        // The task is marked observed so that a caller dropping it does not produce
        // unobserved-task exceptions.
        return Discardable(NotifyOrSuspend(s));
    }

    /// <summary>
    /// Observes faults of a task that may be discarded, then returns the same task so callers can
    /// still await it.
    /// </summary>
    private static Task Discardable(Task task)
    {
        if (!task.IsCompleted)
        {
            task.IgnoreFaulted();
        }
        else if (task.IsFaulted)
        {
            // Observe as faulted always has an exception
            _ = task.Exception;
        }

        return task;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Task RaiseAsyncEventInternal(Func<Task>? taskAction)
    {
        if (taskAction == null)
        {
            return Task.CompletedTask;
        }

#pragma warning disable S6966
        // Async handlers run on the thread pool and never enter the suspension queue, unlike the
        // other RaiseEvent overloads.
        return Task.Run(taskAction);
#pragma warning restore S6966
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool SetPropertyInternal<T>(ref T field, T newValue, out T oldValue, bool suppressPropertyChanged,
        string? propertyName)
    {
        oldValue = field;
        // When the value is not changing, it returns false and raises nothing; oldValue is still
        // set to the current value.
        if (!oldValue.IsChanging(newValue))
        {
            return false;
        }

        // The field is assigned before the event is raised, so handlers read the new value.
        field = newValue;
        if (!suppressPropertyChanged)
        {
            RaisePropertyChanged(new PropertyChangedEventArgs(propertyName));
        }

        return true;
    }

    public static Task RaiseOnMainThread(
        PropertyChangedEventHandler? handler,
        object? sender,
        PropertyChangedEventArgs e,
        bool synchronous = false)
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        void DoRaise() => handler(sender, e);

        return Notifier.InvokeOnMainThread(DoRaise, synchronous);
    }

    public static Task RaiseOnMainThread(
        NotifyCollectionChangedEventHandler? handler,
        object? sender,
        NotifyCollectionChangedEventArgs? e,
        bool synchronous = false)
    {
        if (handler == null)
        {
            return Task.CompletedTask;
        }

        // A null argument is replaced by a Reset, so handlers always receive event args.
        if (e == null)
        {
            e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
        }

        void DoRaise() => handler(sender, e);

        return Notifier.InvokeOnMainThread(DoRaise, synchronous);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Coalesce(List<NotifierOperation> operations)
    {
        // Zero or one operation has nothing to merge.
        if (operations.Count <= 1)
        {
            return;
        }

        // We may no longer be suspended... pump through any currently queued operations
        // as if suspension does not exist... but, merge any operations occuring in a batch
        // to a single notification.  For example, if there are 1000 PropertyChangedEventArgs
        // edges in the queue, PropertyChanged only is emitted once for each one... equivalent
        // operations are reduced to the first one queued
        var coalesced = new List<NotifierOperation>();
        foreach (var o in operations)
        {
            // Order is kept: each first occurrence stays in its original position.
            if (coalesced.ContainsEquivalent(o))
            {
                continue;
            }

            coalesced.Add(o);
        }

        // The list is changed in place because the caller notifies the list it passed in.
        operations.Clear();
        operations.AddRange(coalesced);
    }

    /// <summary>
    /// Queues the operation while suspended, otherwise notifies it now; either way the returned
    /// task tracks the operation's own task, so a queued caller waits until the replay after
    /// suspension ends.
    /// </summary>
    private async Task NotifyOrSuspend(NotifierOperation s, bool forceAsync = false)
    {
        var notify = false;
        lock (_syncRoot)
        {
            // The check and the enqueue share the lock with RemoveSuspension, so an operation
            // cannot be added after the queue was copied and left behind.
            if (IsNotifySuspended)
            {
                _suspended ??= new List<NotifierOperation>();
                _suspended.Add(s);
                // Here the flag means the operation was queued, so the direct Notify call below is
                // skipped.
                notify = true;
            }
        }

        try
        {
            if (!notify)
            {
                await s.Notify(forceAsync);
            }

            await s.Task;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            e.Handle(LogAspect.App_Events, false);
            throw;
        }
    }

    /// <summary>
    /// Collapses repeated equivalent or coalescable operations into one throttler; a later call
    /// only restarts its timer and returns, and the first caller runs the operation once the timer
    /// completes.
    /// </summary>
    private async Task NotifyThrottled(NotifierOperation s, TimeSpan buffer, bool waitIfNonePending)
    {
        NotifyThrottler? notifier = null;
        try
        {
            lock (_syncRoot)
            {
                var throttled = _throttled;
                if (throttled != null)
                {
                    // Try to find an existing throttler for this operation
                    notifier = throttled.FirstOrDefault(b => b.Operation.IsEquivalent(s));

                    if (notifier == null)
                    {
                        // No exact match found - check if any existing operation can coalesce with this new one
                        foreach (var b in throttled)
                        {
                            // Coalesce may fold the new operation's value into the existing one,
                            // so the new operation is not run on its own.
                            if (b.Operation is ICanCoalesce<NotifierOperation> coalescer && coalescer.Coalesce(s))
                            {
                                // Found an operation that can coalesce - reuse its throttler
                                notifier = b;
                                break;
                            }
                        }
                    }

                    if (notifier != null)
                    {
                        // Reuse existing throttler - just update its timing
                        notifier.Restart(buffer);
                        // Clearing the local keeps the finally block from notifying the shared
                        // throttler's operation a second time from this caller.
                        notifier = null;
                        return;
                    }
                }

                // No exact match or coalescing operation found - create new throttler
                notifier = new NotifyThrottler(Sender, s, buffer);
                _throttled ??= new List<NotifyThrottler>();
                _throttled.Add(notifier);
            }

            // Unless the caller asked to wait, the first call notifies at once and the throttler
            // handles the trailing notification after the quiet period.
            if (!waitIfNonePending)
            {
                await NotifyOrSuspend(s);
            }
        }
        finally
        {
            if (notifier != null)
            {
                // Awaiting the throttler before removing it keeps later calls merging into it for
                // the whole buffer time.
                await notifier.Task;
                if (_throttled != null)
                {
                    lock (_syncRoot)
                    {
                        _throttled.Remove(notifier);
                    }
                }

                // The throttler's operation is used rather than s, since coalescing may have
                // merged later values into it.
                await NotifyOrSuspend(notifier.Operation);
            }
        }
    }
}
