/*
 * Adds the selected transcript lines of whichever view model has hotkey focus, as a singleton
 * command in the Designations category. CanExecuteOverride and ExecuteOverride apply the same
 * test: the focused view model must be an ITranscriptViewerViewModel with selected lines.
 */
using OblaRo.Services;
using OblaRo.ViewModels.Designations;
using System.Threading.Tasks;

namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IAddDesignationCommand))]
public class AddDesignationCommand : CaseScopedCommand, IAddDesignationCommand
{
    public AddDesignationCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Add Selection";
        Category = CommandCategory.Designations;
        Priority = 1;
    }
    
    protected override bool CanExecuteOverride(ICaseContext caseContext)
    {
        var viewModel = CommandContext.NavigationService.HotkeyFocusedViewModel as ITranscriptViewerViewModel;
        if (viewModel is not { HasSelectedLines: true })
            return false;
        return true;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // The focused view model is read again when the command runs, and it may no longer qualify
        // by then. In that case the command reports Cancelled instead of failing.
        if (CommandContext.NavigationService.HotkeyFocusedViewModel is not ITranscriptViewerViewModel viewModel ||
            !viewModel.HasSelectedLines)
        {
            return CommandResult.Cancelled;
        }
        await viewModel.AddSelection(scrollTo: true);
        return CommandResult.Completed;
    }
}
