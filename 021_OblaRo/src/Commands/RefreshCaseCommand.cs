using System.Windows.Input;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

/// <summary>
/// A <see cref="ICommand"/> that instructs the app to reload the current case.
/// </summary>
/// <seealso cref="IRefreshCaseCommand" />
[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IRefreshCaseCommand) })]
public class RefreshCaseCommand : Command, IRefreshCaseCommand, IHasHotkey
{
    #region Constructors

    public RefreshCaseCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Reload Case";
        this.SearchHints = "refresh, stale data, resync, out of date";
    }

    #endregion

    #region Protected methods

    /// <inheritdoc/>
    protected override bool CanExecuteOverride()
    {
        // Do not allow while we are presenting
        return this.CommandContext.NavigationService.Presentation.IsPresenting is false;
    }

    /// <inheritdoc/>
    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // Get the current case and path
        if (this.CommandContext.Case.TryHold(out var caseContext) is false)
        {
            // No case is open, so there is nothing to reload; this is reported as cancelled rather
            // than as a failure.
            return CommandResult.Cancelled;
        }
        // The folder path is read while the hold is still active, because the context must not be
        // used after it is disposed.
        var casePath = caseContext.CasePaths.CaseFolder;
        // The hold is released before the open begins, so this command does not keep the current
        // case held while it is being replaced.
        caseContext.Dispose();

        // Initiate the open
        await ((ICommand<string>)this.CommandContext.CommandManager.Commands.OpenCase).Execute(casePath);

        // Success
        return CommandResult.Completed;
    }

    #endregion
}
