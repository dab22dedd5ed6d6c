/*
 * Adapts handlers that also take an ICaseContext to the WorkDelegate contract by storing the
 * context at construction and passing it on every call. Each subclass has two entry points: the
 * override of Invoke(WorkInput, IExecutionStatus) unwraps a typed WorkInput and wraps the result
 * in a WorkOutput, while the typed Invoke overload calls the handler directly with no wrapping.
 * Both paths pass the same stored CaseContext, so a delegate stays bound to one case for its whole
 * life.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>
///     Variant of <see cref="WorkDelegate" /> that captures an <see cref="ICaseContext" /> from the
///     scope in which the delegate was constructed. Lets per-case handlers bind against case-scoped
///     services without having to declare an explicit <see cref="ICaseContext" /> parameter on every
///     handler signature.
/// </summary>
public abstract class CaseScopedWorkDelegate : WorkDelegate
{
    protected CaseScopedWorkDelegate(ICaseContext caseContext)
    {
        // Stored once and never replaced, so every later call to the handler sees this same
        // context.
        CaseContext = caseContext;
    }

    public ICaseContext CaseContext { get; }
}

/// <summary>Case-scoped <see cref="WorkDelegate{TOutput}" />.</summary>
public class CaseScopedWorkFuncAsync<TOutput>(Func<ICaseContext, IExecutionStatus, Task<TOutput>> func, ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<ICaseContext, IExecutionStatus, Task<TOutput>> _func = func;

    /// <summary>
    /// Ignores input entirely, because this variant takes no input and only passes the context and
    /// status.
    /// </summary>
    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        return WorkOutput.Create(await _func(CaseContext, status));
    }

    /// <summary>
    /// Typed shortcut that returns the handler's own task, skipping the WorkOutput wrapping.
    /// </summary>
    public Task<TOutput> Invoke(IExecutionStatus status)
    {
        return _func(CaseContext, status);
    }
}

/// <summary>Case-scoped <see cref="WorkDelegate{TInput}" />.</summary>
public class CaseScopedWorkAction<TInput>(
    Action<TInput, ICaseContext, IExecutionStatus> action,
    ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Action<TInput, ICaseContext, IExecutionStatus> _action = action;

    public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        // An input that is not a WorkInput<TInput> with exactly this type argument becomes null
        // here, and the Guard call checks it before Value is read.
        var t = input as WorkInput<TInput>;
        Guard.IsNotNull(t, nameof(t));
        // This method is not async, so an exception thrown by the action reaches the caller
        // directly instead of being stored in the returned task.
        _action.Invoke(t.Value, CaseContext, status);

        // The result is a completed WorkOutput task, not a value, because an Action produces no
        // output.
        return WorkOutput.CreateTask();
    }

    public void Invoke(TInput input, IExecutionStatus status)
    {
        _action(input, CaseContext, status);
    }
}

/// <summary>Case-scoped async <see cref="WorkDelegate{TInput}" />.</summary>
public class CaseScopedWorkActionAsync<TInput>(
    Func<TInput, ICaseContext, IExecutionStatus, Task> asyncAction,
    ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<TInput, ICaseContext, IExecutionStatus, Task> _asyncAction = asyncAction;

    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        var t = input as WorkInput<TInput>;
        Guard.IsNotNull(t, nameof(t));
        await _asyncAction.Invoke(t.Value, CaseContext, status);

        // Returned only after the awaited action finishes, so callers see completion only once the
        // handler's task has completed.
        return WorkOutput.Empty;
    }

    public Task Invoke(TInput input, IExecutionStatus status)
    {
        return _asyncAction(input, CaseContext, status);
    }
}

/// <summary>Case-scoped <see cref="WorkDelegate{TInput, TOutput}" />.</summary>
public class CaseScopedWorkFunc<TInput, TOutput>(
    Func<TInput, ICaseContext, IExecutionStatus, TOutput> func,
    ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<TInput, ICaseContext, IExecutionStatus, TOutput> _func = func;

    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        var t = input as WorkInput<TInput>;
        Guard.IsNotNull(t, nameof(t));
        // The handler runs synchronously on the calling thread; only the wrapping of its result
        // goes through a task.
        var result = _func.Invoke(t.Value, CaseContext, status);
        return await WorkOutput.CreateTask(result);
    }

    public TOutput Invoke(TInput input, IExecutionStatus status)
    {
        return _func(input, CaseContext, status);
    }
}

/// <summary>Case-scoped async <see cref="WorkDelegate{TInput, TOutput}" />.</summary>
public class CaseScopedWorkFuncAsync<TInput, TOutput>(
    Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> func,
    ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<TInput, ICaseContext, IExecutionStatus, Task<TOutput>> _func = func;

    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        var t = input as WorkInput<TInput>;
        Guard.IsNotNull(t, nameof(t));
        // The handler's task is awaited here, so a fault or cancellation in it surfaces through
        // this method's task.
        var result = await _func.Invoke(t.Value, CaseContext, status);
        return WorkOutput.Create(result);
    }

    public Task<TOutput> Invoke(TInput input, IExecutionStatus status)
    {
        return _func(input, CaseContext, status);
    }
}
