/*
 * Base classes for commands that run against the open case, with and without a parameter. Both the
 * can-execute check and execution hold the current case through TryHold and dispose the hold
 * afterwards; with no case to hold, the command is disabled or returns Cancelled. Execution runs
 * through a token from a lazily created CaseScopedOperation. The token calls the private overload,
 * which re-checks enablement, sets the status title, invokes the case-scoped ExecuteOverride that
 * subclasses implement, and turns unhandled recorded errors into an AggregateException.
 */
namespace OblaRo.Commands;

public abstract class CaseScopedCommand : Command
{
    private readonly Lazy<CaseScopedOperation> _executionOp;

    public CaseScopedCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        InvalidatesWhen.CaseChanged = true;
        // Lazy, so DisplayName is read on first use, after derived constructors have set it.
        _executionOp = new(() => new CaseScopedOperation(DisplayName, Dispatcher, CommandContext.WorkList));
    }

    protected virtual bool CanExecuteOverride(ICaseContext caseContext) => true;

    protected sealed override bool CanExecuteOverride()
    {
        if (!CommandContext.Case.TryHold(out var caseContext))
        {
            return false;
        }
        using (caseContext)
        {
            return CanExecuteOverride(caseContext);
        }
    }

    protected override async Task<CommandResult> ExecuteInternal()
    {
        if (!CommandContext.Case.TryHold(out var caseContext))
        {
            return CommandResult.Cancelled;
        }
        using (caseContext)
        using (var token = ExecutionOp.CreateToken(caseContext, cancelPrior: false))
        {
            // The case hold and the token are disposed only after the awaited run finishes.
            return await token.Run(ExecuteInternal, ExecutionHint);
        }
    }

    private async Task<CommandResult> ExecuteInternal(ICaseContext caseContext, IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();

        // Re-checks at run time, since state may have changed since can-execute was last
        // evaluated; IsValidatedOnExecute decides whether CanExecuteOverride runs again.
        if (!IsExecutionEnabled || (IsValidatedOnExecute && !CanExecuteOverride(caseContext)))
        {
            return CommandResult.Cancelled;
        }

        status.Title = DisplayName ?? "";

        var result = await ExecuteOverride(caseContext, status);

        // Errors recorded on the status and not marked handled fail the run unless the result is
        // Cancelled; an Error result does not count as cancelled.
        if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
        {
            throw new AggregateException(status.Exceptions);
        }

        return result;
    }

    protected sealed override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // Sealed and throwing, so subclasses must implement the overload that receives the case
        // context.
        throw new NotImplementedException("Call the case-scoped override instead!");
    }

    protected abstract Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status);

    protected CaseScopedOperation ExecutionOp => _executionOp.Value;
}

public abstract class CaseScopedCommand<TParameter> : Command<TParameter>
    where TParameter : class
{
    private readonly Lazy<CaseScopedOperation> _executionOp;

    public CaseScopedCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        InvalidatesWhen.CaseChanged = true;
        _executionOp = new(() => new CaseScopedOperation(DisplayName, Dispatcher, CommandContext.WorkList));
    }

    protected virtual bool CanExecuteOverride(TParameter? parameter, ICaseContext caseContext) => true;

    /// <summary>
    /// Uses the same hold-and-release pattern as the parameterless class and passes the parameter
    /// through.
    /// </summary>
    protected sealed override bool CanExecuteOverride(TParameter? parameter)
    {
        if (!CommandContext.Case.TryHold(out var caseContext))
        {
            return false;
        }
        using (caseContext)
        {
            return CanExecuteOverride(parameter, caseContext);
        }
    }

    protected override async Task<CommandResult> ExecuteInternal(TParameter? parameter)
    {
        if (!CommandContext.Case.TryHold(out var caseContext))
        {
            return CommandResult.Cancelled;
        }
        using (caseContext)
        using (var token = ExecutionOp.CreateToken(caseContext, cancelPrior: false))
        {
            return await token.Run(parameter, ExecuteInternal, ExecutionHint);
        }
    }

    private async Task<CommandResult> ExecuteInternal(TParameter? parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        status.ThrowIfCancellationRequested();

        // TryPrepareParameter may replace the parameter by ref before validation; if it fails, the
        // run is Cancelled.
        if (!IsExecutionEnabled || !TryPrepareParameter(ref parameter) || (IsValidatedOnExecute && !CanExecuteOverride(parameter, caseContext)))
        {
            return CommandResult.Cancelled;
        }

        status.Title = DisplayName ?? "";

        var result = await ExecuteOverride(parameter, caseContext, status);

        if (!result.IsCancelled && status.HasErrors && !status.AreExceptionsHandled)
        {
            throw new AggregateException(status.Exceptions);
        }

        return result;
    }

    protected sealed override Task<CommandResult> ExecuteOverride(TParameter? parameter, IExecutionStatus status)
    {
        throw new NotImplementedException("Call the case-scoped override instead!");
    }

    protected abstract Task<CommandResult> ExecuteOverride(TParameter? parameter, ICaseContext caseContext, IExecutionStatus status);

    protected CaseScopedOperation ExecutionOp => _executionOp.Value;
}
