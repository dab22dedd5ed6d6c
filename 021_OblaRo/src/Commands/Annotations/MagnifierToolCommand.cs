/*
 * A presentation command in the Annotation category that toggles the magnifier. Running it
 * switches the shared tool setting to Magnifier, or back to Select if the magnifier is already
 * active.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<IMagnifierToolCommand>(CreationPolicy.Singleton)]
public class MagnifierToolCommand : PresentationCommandBase, IMagnifierToolCommand
{
    public MagnifierToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Magnifier";
        Category = CommandCategory.Annotation;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        var toolSettings = CommandContext.AppSettings.Presentation.ToolSettings;
        // This is a toggle: Magnifier → Select, and any other tool (e.g. Text) → Magnifier.
        toolSettings.Tool = toolSettings.Tool == PresentationTool.Magnifier
            ? PresentationTool.Select
            : PresentationTool.Magnifier;
        return Task.FromResult(CommandResult.Completed);
    }
}
