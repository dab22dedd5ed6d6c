/*
 * A presentation command that, when run, switches the shared tool setting to Select and reports
 * completion at once. Unlike the other tool commands here, it sets no Category and also implements
 * IHasHotkey.
 */
using OblaRo.Commands.Presentation;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[Service<ISelectToolCommand>(CreationPolicy.Singleton)]
public class SelectToolCommand : PresentationCommandBase, ISelectToolCommand, IHasHotkey
{
    public SelectToolCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Select";
    }

    [SuppressMessage("Style", "U2U1004:Simplify Conditional Expression", Justification = "This can be safely ignored")]
    protected override Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The choice is stored in the application settings, so it remains after the command
        // returns.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Select;
        return Task.FromResult(CommandResult.Completed);
    }
}
