/*
 * A presentation command in the Annotation category that, when run, switches the shared tool
 * setting to Redact and reports completion at once.
 */
using OblaRo.Commands.Presentation;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<IRedactToolCommand>(CreationPolicy.Singleton)]
public class RedactToolCommand : PresentationCommandBase, IRedactToolCommand
{
    public RedactToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Redact";
        Category = CommandCategory.Annotation;
    }

    protected override Task<CommandResult> ExecuteOverride(
        ICaseContext caseContext,
        IExecutionStatus status
    )
    {
        // The choice lives in the application settings, so it remains after this call returns.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Redact;
        return Task.FromResult(CommandResult.Completed);
    }
}
