namespace OblaRo.Threading;

/// <summary>Provides a dispatcher that enables scheduling and executing delegates.</summary>
public class TaskDispatcher : IDispatcher
{
    /// <summary>Gets the default TaskDispatcher instance that uses the default task creation options.</summary>
    public static TaskDispatcher Default { get; } = new TaskDispatcher(TaskScheduler.Default, TaskCreationOptions.None);

    /// <summary>Gets a TaskDispatcher instance that uses the long-running task creation option for scheduling tasks.</summary>
    public static TaskDispatcher LongRunning { get; } = new TaskDispatcher(TaskScheduler.Default, TaskCreationOptions.LongRunning);

    /// <summary>Gets a dispatcher that schedules tasks on the current thread.</summary>
    public static TaskDispatcher CurrentThread { get; } = new TaskDispatcher(
        CurrentThreadTaskScheduler.Default, TaskCreationOptions.None);

    /// <summary>Initializes a new instance of the TaskDispatcher class with the specified task scheduler and task creation options.</summary>
    /// <param name="scheduler">The task scheduler that determines how tasks are queued and executed. Cannot be null.</param>
    /// <param name="options">The options that control the behavior of tasks created by this dispatcher. The default is TaskCreationOptions.None.</param>
    public TaskDispatcher(TaskScheduler scheduler, TaskCreationOptions options = TaskCreationOptions.None)
    {
        TaskCreationOptions = options;
        Scheduler = scheduler;
    }

    /// <summary>Gets the task scheduler responsible for managing the execution of asynchronous operations.</summary>
    public TaskScheduler Scheduler { get; }

    /// <summary>Gets the options used when creating tasks, such as continuation and creation behavior.</summary>
    public TaskCreationOptions TaskCreationOptions { get; }

    /// <summary>Gets a value indicating whether the current thread is a thread pool thread.</summary>
    public bool IsSynchronized => Thread.CurrentThread.IsThreadPoolThread;

    /// <summary>Schedules work on the dispatcher's scheduler and waits for it to complete.</summary>
    /// <param name="action">A delegate that represents the work to be executed.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    public void Invoke(Action action, CancellationToken token = default)
    {
        // Blocks the caller until the task ends. Cancelling the token ends the wait with
        // OperationCanceledException, but work that has already started keeps running. A fault in
        // the action arrives wrapped in AggregateException.
        Task.Factory.StartNew(action, token, TaskCreationOptions, Scheduler).Wait(token);
    }

    /// <summary>Invokes the specified function and returns its result.</summary>
    /// <typeparam name="T">The type of the value returned by the function.</typeparam>
    /// <param name="func">The function to invoke.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>The value returned by the specified function.</returns>
    public T Invoke<T>(Func<T> func, CancellationToken token = default)
    {
        // Result does not take the token, so once the task has started the caller waits for it
        // regardless of cancellation. Exceptions arrive wrapped in AggregateException.
        return Task.Factory.StartNew(func, token, TaskCreationOptions, Scheduler).Result;
    }

    /// <summary>Schedules work on the dispatcher's scheduler.</summary>
    /// <param name="action">A delegate that represents the work to be executed.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    public Task InvokeAsync(Action action, CancellationToken token = default)
    {
        // If the token is already cancelled when the task would start, the task ends canceled and
        // the action never runs.
        return Task.Factory.StartNew(action, token, TaskCreationOptions, Scheduler);
    }

    /// <summary>
    /// Asynchronously executes the specified action on an available thread.
    /// </summary>
    /// <param name="asyncAction">The action to execute asynchronously. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    /// <exception cref="System.OperationCanceledException">Thrown if the operation is canceled via the <paramref name="token"/>.</exception>
    public async Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default)
    {
        // StartNew with a Func<Task> yields a Task<Task>. The first await waits for asyncAction to
        // hand back its task, and the second waits for that task to finish. With one await,
        // completion would mark only the start of the work. Awaiting also rethrows the first inner
        // exception instead of an AggregateException.
        await await Task.Factory.StartNew(asyncAction, token, TaskCreationOptions, Scheduler);
    }

    /// <summary>Asynchronously invokes the specified function and retrieves its result.</summary>
    /// <typeparam name="T">The type of the result produced by the function.</typeparam>
    /// <param name="func">The function to invoke asynchronously. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous invocation. The task result contains the value returned by the specified function.</returns>
    /// <exception cref="OperationCanceledException">Thrown if the operation is canceled via the cancellation token.</exception>
    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default)
    {
        return Task.Factory.StartNew(func, token, TaskCreationOptions, Scheduler);
    }

    /// <summary>
    /// Asynchronously executes the specified function on an available thread.
    /// </summary>
    /// <typeparam name="T">The type of the result returned by the asynchronous function.</typeparam>
    /// <param name="asyncFunc">The function to execute asynchronously. Cannot be null.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    /// <exception cref="System.OperationCanceledException">Thrown if the operation is canceled via the <paramref name="token"/>.</exception>
    public async Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default)
    {
        // The same double unwrap as the non-generic overload, so the caller gets the inner task's
        // value, not the inner task.
        return await await Task.Factory.StartNew(asyncFunc, token, TaskCreationOptions, Scheduler);
    }
}
