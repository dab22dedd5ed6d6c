/*
 * Collapses every tree node in the media bar's active content, does nothing when there is none,
 * and needs no valid license.
 */
namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICollapseAllTreeNodesCommand))]
public class CollapseAllTreeNodesCommand : Command, ICollapseAllTreeNodesCommand
{
    public CollapseAllTreeNodesCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Collapse Tab";
        ExecutionRequires.ValidLicense = false;
    }

    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        try
        {
            CommandContext.NavigationService.MediaBar.ActiveContent?.CollapseAllNodes();
            return Task.FromResult(CommandResult.Completed);
        }
        catch (Exception ex)
        {
            // Reports a failure as a faulted task instead of throwing synchronously to the caller.
            return Task.FromException<CommandResult>(ex);
        }
    }
}
