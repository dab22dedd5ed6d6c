/*
 * A presentation command in the Annotation category, shown as "Symbol", that when run switches the
 * tool setting to Stamp and reports completion at once.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<IStampToolCommand>(CreationPolicy.Singleton)]
public class StampToolCommand : PresentationCommandBase, IStampToolCommand
{
    public StampToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Symbol";
        Category = CommandCategory.Annotation;
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The choice is stored in the shared application settings rather than on the command, so
        // it remains after the command returns.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Stamp;
        return Task.FromResult(CommandResult.Completed);
    }
}
