/*
 * Second entry point for erasing the last annotation. Both the enable check and execution forward
 * only the view model to the EraseBack command from the command manager, so its behaviour,
 * including its Obsidian branch, applies unchanged.
 */
using OblaRo.Commands.Presentation;
using OblaRo.ViewModels.Presentation;
using OblaRo.Presentation;

namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IEraseBack2Command))]
public class EraseBack2Command : PresentationViewModelCommandBase, IEraseBack2Command
{
    public EraseBack2Command(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Erase Last Annotation (Alternate)";
        Category = CommandCategory.Annotation;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        return CommandContext.CommandManager.Commands.Annotations.EraseBack.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        return CommandContext.CommandManager.Commands.Annotations.EraseBack.Execute(viewModel);
    }
}
