/*
 * Reopens the first entry in the recent case paths setting by passing it to the OpenCase command;
 * the command is enabled only while that list has entries.
 */
namespace OblaRo.Commands;

/// <summary>
/// Opens the last <see cref="Case"/> saved by the application.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenLastCaseCommand))]
public class OpenLastCaseCommand : Command, IOpenLastCaseCommand
{
    public OpenLastCaseCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Open Last Case";

        CommandContext.AppSettings.General.RecentCasePaths.ItemsChanged += HandleRecentCasePathsChanged;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.AppSettings.General.RecentCasePaths.Any();
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        var path = CommandContext.AppSettings.General.RecentCasePaths.ReadOnly.FirstOrDefault();

        if (path is null) return CommandResult.Cancelled;

        await CommandContext.CommandManager.Commands.OpenCase.Execute(path);
        return CommandResult.Completed;
    }

    private void HandleRecentCasePathsChanged(
        object? sender, CollectionChangeEventArgs<string> e)
    {
        // Invalidate runs on the main thread so the enabled state is re-queried after the list
        // changes; faults of the dispatched call are passed to HandleFaulted.
        CommandContext.MainThreadDispatcher.InvokeAsync(() => Invalidate())
                      .HandleFaulted();
    }
}
