/*
 * Runs an asynchronous delegate as case-scoped work. The WorkInput overload awaits the delegate
 * with the base class's CaseContext and the given status, then always returns WorkOutput.Empty.
 */
using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>Case-scoped <see cref="WorkActionAsync" />.</summary>
public class CaseScopedWorkActionAsync(Func<ICaseContext, IExecutionStatus, Task> asyncAction, ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<ICaseContext, IExecutionStatus, Task> _asyncAction = asyncAction;

    /// <summary>
    /// The WorkInput argument is ignored.
    /// </summary>
    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        await Invoke(status);
        return WorkOutput.Empty;
    }

    /// <summary>
    /// Returns the delegate's task without awaiting it, so any fault surfaces wherever that task is
    /// awaited.
    /// </summary>
    public Task Invoke(IExecutionStatus status)
    {
        return _asyncAction(CaseContext, status);
    }
}
