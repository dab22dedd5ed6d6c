namespace OblaRo.Threading;

/// <summary>
/// Provides a synchronous dispatcher that executes work items on the calling thread.
/// </summary>
public class SynchronousDispatcher : IDispatcher
{
    /// <summary>
    /// Gets a default synchronous dispatcher.
    /// </summary>
    public static IDispatcher Default { get; } = new SynchronousDispatcher();

    /// <summary>
    /// Gets or sets the thread ID that this dispatcher is associated with.
    /// </summary>
    /// <remarks>If the ThreadId is -1, then the caller can decide.</remarks>
    public int ThreadId { get; set; } = -1;

    /// <summary>
    /// Gets a value indicating whether the current thread is properly synchronized with this dispatcher.
    /// </summary>
    public bool IsSynchronized => ThreadId <= 0 || Environment.CurrentManagedThreadId == ThreadId;

    /// <summary>
    /// Executes the specified action on the calling thread, if permitted.
    /// </summary>
    /// <param name="action">The action to execute. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    public void Invoke(Action action, CancellationToken token = default)
    {
        // Access is checked before cancellation, so a call from another thread fails on the guard
        // even when the token is already cancelled. Any ThreadId of zero or below lets every
        // thread through, not only -1.
        VerifyAccess();
        token.ThrowIfCancellationRequested();
        // Cancellation is observed only once, before the action starts, and the action itself
        // never receives the token.
        action.Invoke();
    }

    /// <summary>
    /// Executes the specified function on the calling thread and returns its result.
    /// </summary>
    /// <typeparam name="T">The type of the value returned by the function.</typeparam>
    /// <param name="func">The function to execute. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>The value returned by the executed function.</returns>
    public T Invoke<T>(Func<T> func, CancellationToken token = default)
    {
        VerifyAccess();
        token.ThrowIfCancellationRequested();
        return func.Invoke();
    }


    /// <summary>
    /// Asynchronously executes the specified action on the calling thread, if permitted, and returns a task that
    /// represents the operation.
    /// </summary>
    /// <remarks>This method verifies thread access before invoking the action. The returned task is already
    /// completed when the method returns.</remarks>
    /// <param name="action">The action to execute. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A completed task that represents the asynchronous execution of the specified action.</returns>
    public Task InvokeAsync(Action action, CancellationToken token = default)
    {
        VerifyAccess();
        // Exceptions from the action leave this method directly instead of faulting the returned
        // task, because the action runs before any task exists.
        action.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asynchronously executes the specified action on the calling thread.
    /// </summary>
    /// <param name="asyncAction">The action to execute asynchronously. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public Task InvokeAsync(Func<Task> asyncAction, CancellationToken token =  default)
    {
        VerifyAccess();
        // The caller's task is returned as it is. Only the part of asyncAction before its first
        // incomplete await runs inside the access check.
        return asyncAction.Invoke();
    }

    /// <summary>
    /// Asynchronously executes the specified function and returns its result.
    /// </summary>
    /// <typeparam name="T">The type of the result returned by the asynchronous operation.</typeparam>
    /// <param name="func">The function to execute. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
    {
        VerifyAccess();
        // A throwing func surfaces synchronously, as in the Action overload, not as a faulted
        // task.
        return Task.FromResult(func.Invoke());
    }

    /// <summary>
    /// Asynchronously executes the specified function on the calling thread.
    /// </summary>
    /// <typeparam name="T">The type of the result returned by the asynchronous function.</typeparam>
    /// <param name="asyncFunc">The function to execute asynchronously. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default)
    {
        VerifyAccess();
        return asyncFunc.Invoke();
    }

    /// <summary>
    /// Throws through Guard when the dispatcher is bound to a thread other than the current one.
    /// Every Invoke and InvokeAsync overload calls this first.
    /// </summary>
    private void VerifyAccess()
    {
        OblaRo.Guard.IsTrue(IsSynchronized, "isSynchronized");
    }
}
