/*
 * Singleton command that sets the presentation tool in app settings to Pan, without needing a view
 * model.
 */
using OblaRo.Logging;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPanToolCommand))]
public class PanToolCommand
    : PresentationCommandBase
    , IPanToolCommand
{
    public PanToolCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Pan";
    }

    protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status)
    {
        // Running it while Pan is already selected writes the same value again and still reports
        // Completed.
        CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Pan;
        return Task.FromResult(CommandResult.Completed);
    }
}
