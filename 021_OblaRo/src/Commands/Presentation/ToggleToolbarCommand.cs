/*
 * Shows or hides the presentation toolbar by inverting IsToolbarVisible, and is enabled only while
 * IsPresenting is true.
 */
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleToolbarCommand))]
public class ToggleToolbarCommand : Command, IToggleToolbarCommand
{
    public ToggleToolbarCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Toggle Toolbar";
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
        CommandContext.NavigationService.Presentation.IsToolbarVisible = !CommandContext.NavigationService.Presentation.IsToolbarVisible;
        return Task.FromResult(CommandResult.Completed);
    }
}
