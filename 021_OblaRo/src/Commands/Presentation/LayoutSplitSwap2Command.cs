/*
 * Offers an alternate entry point for swapping split panes. Both availability and execution are
 * forwarded to the LayoutSplitSwap command from the command manager, so this command behaves
 * exactly as that command does.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILayoutSplitSwap2Command))]
public class LayoutSplitSwap2Command : PresentationViewModelCommandBase, ILayoutSplitSwap2Command
{
  public LayoutSplitSwap2Command(ICommandContext commandContext) : base(commandContext) => DisplayName = "Swap Split Panes (Alternate)";

  protected override bool CanExecuteOverride(IPresentationViewModel? parameter, ICaseContext caseContext)
  {
    return CommandContext.CommandManager.Commands.Presentation.LayoutSplitSwap.CanExecute(parameter);
  }

  protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
  {
    return CommandContext.CommandManager.Commands.Presentation.LayoutSplitSwap.Execute(viewModel);
  }
}
