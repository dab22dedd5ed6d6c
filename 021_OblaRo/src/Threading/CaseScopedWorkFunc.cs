using System;
using System.Threading.Tasks;
using OblaRo.Services;

namespace OblaRo.Threading;

/// <summary>Case-scoped <see cref="WorkFunc{TOutput}" />.</summary>
public class CaseScopedWorkFunc<TOutput>(Func<ICaseContext, IExecutionStatus, TOutput> func, ICaseContext caseContext)
    : CaseScopedWorkDelegate(caseContext)
{
    private readonly Func<ICaseContext, IExecutionStatus, TOutput> _func = func;

    /// <summary>
    /// The WorkInput argument is ignored; a handler exception faults the returned task.
    /// </summary>
    public override async Task<WorkOutput> Invoke(WorkInput input, IExecutionStatus status)
    {
        return WorkOutput.Create(Invoke(status));
    }

    public TOutput Invoke(IExecutionStatus status)
    {
        return _func(CaseContext, status);
    }
}
