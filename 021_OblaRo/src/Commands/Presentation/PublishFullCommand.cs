/*
 * Runs the Publish command with PublishSinglePaneAsFull forced on, so a split viewer is published
 * as one full pane. Availability is Publish's, checked with the caller's unchanged parameter.
 */
using System.Threading.Tasks;

using Autofac;

using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IPublishFullCommand) })]
public class PublishFullCommand : RecordCommandBase<IPublishCommandParameter>, IPublishFullCommand
{
    public PublishFullCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        // This intentionally reuses the Publish command's normal execution path.
        // The full behavior differs only by setting PublishSinglePaneAsFull=true.
        DisplayName = "Unsplit and Publish";
        DisplayNameMultiLine = "Unsplit and Publish";
        Category = CommandCategory.Presentation;
        InvalidatesWhen.PresentationModeChanged = true;
    }

    protected override bool CanExecuteOverride(IPublishCommandParameter? param, ICaseContext? caseContext)
    {
        // The caller's parameter is passed as is, so the full flag does not change whether the
        // command is enabled.
        return CommandContext.CommandManager.Commands.Presentation.Publish.CanExecute(param);
    }

    protected override Task<CommandResult> ExecuteOverride(
        IPublishCommandParameter? param,
        ICaseContext? caseContext,
        IExecutionStatus status)
    {
        // Preserve any records/max/min settings while forcing the active
        // viewer pane to be published as full.
        if (param is null || !param.PublishSinglePaneAsFull)
        {
            // A parameter that already asks for full is forwarded untouched. Otherwise its fields
            // are copied, and a null parameter gets defaults: find records, min 1, max
            // int.MaxValue, and no records.
            param = new PublishCommandParameter()
            {
                PublishSinglePaneAsFull = true,
                FindRecordsIfNone = param?.FindRecordsIfNone ?? true,
                MaxCount = param?.MaxCount ?? int.MaxValue,
                MinCount = param?.MinCount ?? 1,
                Records = param?.Records
            };
        }

        return CommandContext.CommandManager.Commands.Presentation.Publish.Execute(param);
    }
}
