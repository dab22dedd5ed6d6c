/*
 * Exposes a background work item's result as a typed Task<TOutput> backed by a
 * TaskCompletionSource. The base Work drives the run and calls the overrides to complete that
 * source with a result, a cancellation or an exception. GetWorkTask supplies the task, and the
 * cast in Run depends on base.Run returning it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Threading;

/// <summary>
///     Abstraction for a background operation.
/// </summary>
public class Work<TOutput> : Work
{
    private readonly TaskCompletionSource<TOutput> _workCompletionSource = new();

    public Work(
        ExecutionToken token,
        WorkDelegate work,
        ExecutionHint hint = ExecutionHint.None,
        int delayMilliseconds = 0,
        IExecutionStatus? status = null)
        : base(null, token, WorkInput.Empty, work, hint, delayMilliseconds, status)
    {
    }

    public Work(
        ExecutionToken token,
        WorkInput input,
        WorkDelegate work,
        ExecutionHint hint = ExecutionHint.None,
        int delayMilliseconds = 0,
        IExecutionStatus? status = null)
        : base(null, token, input, work, hint, delayMilliseconds, status)
    {
    }

    public new Task<TOutput> Run()
    {
        // Throws InvalidCastException if base.Run returns a task other than a Task<TOutput>.
        return (Task<TOutput>)base.Run();
    }

    protected override void OnWorkComplete(WorkOutput output)
    {
        // OnWorkEnd runs before the result is set, so end handling finishes before awaiters of
        // Task are released.
        OnWorkEnd();
        var res = output as WorkOutput<TOutput>;
        Guard.IsNotNull(res, nameof(res));
        // Only the first completion takes effect; a later result, cancellation or exception is
        // ignored by the Try methods.
        _workCompletionSource.TrySetResult(res.Value);
    }

    protected override bool SetWorkCancelled(CancellationToken token = default)
    {
        return _workCompletionSource.TrySetCanceled(token);
    }

    protected override bool SetWorkException(Exception ex)
    {
        return _workCompletionSource.TrySetException(ex);
    }

    protected override Task GetWorkTask() => _workCompletionSource.Task;

    public Task<TOutput> Task => _workCompletionSource.Task;
}
