/*
 * A presentation command in the Annotation category that, when run, switches the tool setting to
 * Polyline and reports completion at once, with nothing awaited.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<IPolygonToolCommand>(CreationPolicy.Singleton)]
public class PolygonToolCommand : PresentationCommandBase, IPolygonToolCommand
{
    public PolygonToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Polygon";
        Category = CommandCategory.Annotation;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The choice is stored in the shared application settings rather than on the command, so
        // it remains after the command returns.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Polyline;
        return Task.FromResult(CommandResult.Completed);
    }
}
