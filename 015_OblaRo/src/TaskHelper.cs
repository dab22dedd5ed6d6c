namespace OblaRo;

public static class TaskHelper
{
    /// <summary>
    /// Calls <paramref name="action"/> until it succeeds, waiting <paramref name="retryMilliseconds"/>
    /// after each failure, which <paramref name="onError"/> sees. Past the timeout this throws
    /// <see cref="OperationCanceledException"/>; after the last attempt, the last failure.
    /// </summary>
    public static Task InvokeWithRetries(Action action, Action<Exception>? onError = null, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000, int maxAttempts = int.MaxValue)
        => InvokeWithRetries(() => InvokeAndReturnAsTask(action), onError, retryMilliseconds, timeoutMilliseconds, maxAttempts);

    /// <summary>As above, for asynchronous work: each attempt is awaited.</summary>
    public static async Task InvokeWithRetries(Func<Task> action, Action<Exception>? onError = null, int retryMilliseconds = 1000, int timeoutMilliseconds = 10000, int maxAttempts = int.MaxValue)
    {
        using var timeout = new CancellationTokenSource(timeoutMilliseconds);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await action();
                return;
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                onError?.Invoke(ex);
            }

            await Task.Delay(retryMilliseconds, timeout.Token);
        }
    }

    /// <summary>
    /// Runs the action on the calling thread; its exception faults the returned task instead of
    /// being thrown.
    /// </summary>
    public static Task InvokeAndReturnAsTask(Action action)
    {
        try
        {
            action();
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            return Task.FromException(ex);
        }
    }

    public static Task InvokeAndReturnAsTask<TArg>(Action<TArg> action, TArg arg)
        => InvokeAndReturnAsTask(() => action(arg));

    /// <summary>
    /// As above, for work with a result.
    /// </summary>
    public static Task<T> InvokeAndReturnAsTask<T>(Func<T> work)
    {
        try
        {
            return Task.FromResult(work());
        }
        catch (Exception ex)
        {
            return Task.FromException<T>(ex);
        }
    }

    /// <summary>
    /// Runs the work on the thread pool, so none of it runs on the caller's thread.
    /// </summary>
    public static Task InvokeOnThreadPool(Func<Task> work) => Task.Run(work);

    public static Task InvokeOnThreadPool(Action work) => Task.Run(work);

    public static Task<T> InvokeOnThreadPool<T>(Func<T> work) => Task.Run(work);

    public static Task<T> InvokeOnThreadPool<T>(Func<Task<T>> work) => Task.Run(work);
}
