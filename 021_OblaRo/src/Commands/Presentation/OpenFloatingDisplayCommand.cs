/*
 * Singleton command that asks the navigation service's presentation to add a floating display and
 * reports Completed without awaiting anything.
 */
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IOpenFloatingDisplayCommand))]
public class OpenFloatingDisplayCommand
    : Command
    , IOpenFloatingDisplayCommand
{
    public OpenFloatingDisplayCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Open Floating Presentation Display";
        Category = CommandCategory.Presentation;
        // Flagged for re-evaluation when presentation mode changes, and left out of command
        // search.
        InvalidatesWhen.PresentationModeChanged = true;
        IncludeInSearch = false;
    }

    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        CommandContext.NavigationService.Presentation.AddFloatingDisplay();
        return Task.FromResult(CommandResult.Completed);
    }
}
