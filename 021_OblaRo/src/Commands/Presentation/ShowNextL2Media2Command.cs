/*
 * Gives the "show next" behaviour a second entry point. Both the availability check and execution
 * forward the view model to the ShowNextL2Media command from the command manager, so the two
 * commands always behave alike.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, As = [typeof(IShowNextL2Media2Command)])]
public class ShowNextL2Media2Command : PresentationViewModelCommandBase, IShowNextL2Media2Command
{
    public ShowNextL2Media2Command(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Next (Alternate)";
        // Uses the same repeat-drop window as the command it forwards to.
        DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
    {
        return CommandContext.CommandManager.Commands.Presentation.ShowNextL2Media.CanExecute(viewModel);
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        return CommandContext.CommandManager.Commands.Presentation.ShowNextL2Media.Execute(viewModel);
    }
}
