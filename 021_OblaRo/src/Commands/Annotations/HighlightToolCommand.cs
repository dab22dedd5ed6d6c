/*
 * A presentation command in the Annotation category that, when run, switches the tool setting to
 * Highlight and reports completion at once, with nothing awaited.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<IHighlightToolCommand>(CreationPolicy.Singleton)]
public class HighlightToolCommand : PresentationCommandBase, IHighlightToolCommand
{
    public HighlightToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Highlight";
        Category = CommandCategory.Annotation;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The choice is stored in the shared application settings rather than on the command, so
        // it remains after the command returns.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Highlight;
        return Task.FromResult(CommandResult.Completed);
    }
}
