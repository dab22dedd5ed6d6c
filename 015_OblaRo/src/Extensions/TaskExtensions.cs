namespace OblaRo.Extensions;

public static class TaskExtensions
{
    /// <summary>
    /// Logs the task's fault, if it faults, under <paramref name="aspect"/>, so a task nobody
    /// awaits never goes unobserved. Returns the same task.
    /// </summary>
    public static Task HandleFaulted(this Task task, LogAspect aspect = LogAspect.Tasks_BackgroundOperation)
    {
        task.ContinueWith(
            t => Log.Handle(t.Exception!, aspect),
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    public static Task HandleFaulted(this ValueTask task, LogAspect aspect = LogAspect.Tasks_BackgroundOperation)
        => task.AsTask().HandleFaulted(aspect);

    /// <summary>
    /// Whether the task has not yet completed, faulted or been cancelled.
    /// </summary>
    public static bool IsActive(this Task? task) => task is { IsCompleted: false };

    /// <summary>
    /// Observes the task's fault, if it faults, without logging it.
    /// </summary>
    public static Task IgnoreFaulted(this Task task)
    {
        task.ContinueWith(
            t => _ = t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }
}
