/*
 * A presentation command in the Annotation category that toggles the laser pointer. Running it
 * switches the shared tool setting to LaserPointer, or back to Select if the laser pointer is
 * already active.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<ILaserPointerToolCommand>(CreationPolicy.Singleton)]
public class LaserPointerToolCommand : PresentationCommandBase, ILaserPointerToolCommand
{
    public LaserPointerToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Laser Pointer";
        Category = CommandCategory.Annotation;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        var toolSettings = CommandContext.AppSettings.Presentation.ToolSettings;
        // This is a toggle: Select → LaserPointer, LaserPointer → Select, and any other tool (e.g.
        // Line) → LaserPointer.
        toolSettings.Tool = toolSettings.Tool == PresentationTool.LaserPointer
            ? PresentationTool.Select
            : PresentationTool.LaserPointer;
        return Task.FromResult(CommandResult.Completed);
    }
}
