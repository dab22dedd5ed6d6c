/*
 * Shows or hides the status display by inverting the presentation's IsStatusVisible flag, and is
 * enabled only while IsPresenting is true.
 */
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleStatusCommand))]
public class ToggleStatusCommand : Command, IToggleStatusCommand
{
    public ToggleStatusCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Toggle Status";
        Category = CommandCategory.Presentation;
        // Availability follows IsPresenting, so it is rechecked when the presentation mode
        // changes.
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.NavigationService.Presentation.IsPresenting;
    }

    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        // This is a read-then-write inversion with no other state, and it finishes synchronously
        // through Task.FromResult.
        CommandContext.NavigationService.Presentation.IsStatusVisible = !CommandContext.NavigationService.Presentation.IsStatusVisible;
        return Task.FromResult(CommandResult.Completed);
    }
}
