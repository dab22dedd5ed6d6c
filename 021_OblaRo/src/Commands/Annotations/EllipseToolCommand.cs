/*
 * Switches the active drawing tool to the ellipse by writing it into the shared presentation tool
 * settings. No view model or case context is consulted, and the command completes synchronously.
 */
using OblaRo.Commands.Presentation;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEllipseToolCommand))]
public class EllipseToolCommand : PresentationCommandBase, IEllipseToolCommand
{
    public EllipseToolCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Ellipse";
        Category = CommandCategory.Annotation;
    }

    protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status)
    {
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Ellipse;
        return Task.FromResult(CommandResult.Completed);
    }
}
