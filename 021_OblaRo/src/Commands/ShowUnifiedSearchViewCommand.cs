/*
 * Singleton command that opens the unified search view as a dialog through the navigation service.
 * It builds a fresh view model from the factory on each run. It is left out of command search. It
 * cannot run when the unified search feature is off or while a presentation is running.
 */
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowUnifiedSearchViewCommand))]
public class ShowUnifiedSearchViewCommand : Command, IShowUnifiedSearchViewCommand
{
    private readonly Func<IUnifiedSearchViewModel> _vmFactory;

    public ShowUnifiedSearchViewCommand(Func<IUnifiedSearchViewModel> vmFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show UnifiedSearch";
        // Availability is rechecked when presentation mode changes, because CanExecuteOverride
        // depends on IsPresenting.
        InvalidatesWhen.PresentationModeChanged = true;
        IncludeInSearch = false;
        _vmFactory = vmFactory;
    }

    protected override bool CanExecuteOverride()
    {
        if (!Globals.HasFeature_UnifiedSearch)
            return false;
        if (CommandContext.NavigationService.Presentation.IsPresenting)
            return false;
        return base.CanExecuteOverride();
    }

    protected override async Task<CommandResult> ExecuteOverride(OblaRo.Threading.IExecutionStatus status)
    {
        var vm = _vmFactory();
        await CommandContext.NavigationService.Show<DialogResult>(vm);
        return CommandResult.Completed;
    }
}
