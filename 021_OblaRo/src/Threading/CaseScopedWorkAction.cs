using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>Case-scoped <see cref="WorkAction" />.</summary>
public class CaseScopedWorkAction(Action<ICaseContext, IExecutionStatus> action, ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Action<ICaseContext, IExecutionStatus> _action = action;

    /// <summary>
    /// The WorkInput argument is ignored; the handler runs on the calling thread.
    /// </summary>
    public override Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        Invoke(status);
        return WorkOutput.CreateTask();
    }

    public void Invoke(IExecutionStatus status)
    {
        _action(CaseContext, status);
    }
}
