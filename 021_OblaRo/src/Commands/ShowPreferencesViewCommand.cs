/*
 * Opens the preferences view, optionally prefilled with a search text and a section to navigate
 * to, and then forces every command to requery whether it can execute.
 */
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Preferences;
using System;
using System.Threading.Tasks;
using OblaRo.Models;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowPreferencesViewCommand) }, CreationPolicy.Singleton)]
public class ShowPreferencesViewCommand : Command<ShowPreferencesViewCommandParameter>, IShowPreferencesViewCommand
{
    private readonly Func<IPreferencesViewModel> _factory;

    public ShowPreferencesViewCommand(Func<IPreferencesViewModel> factory, ICommandContext commandContext) : base(commandContext)
    {
        _factory = factory;

        DisplayName = "Show Settings";
        
        ExecutionRequires.ValidLicense = false;
    }

    protected override Task<CommandResult> ExecuteOverride(ShowPreferencesViewCommandParameter? parameter, IExecutionStatus status)
    {
        var vm = _factory();

        // A blank or whitespace-only search text leaves the view model's own search text
        // unchanged.
        if (!string.IsNullOrWhiteSpace(parameter?.SearchText))
        {
            vm.SearchText = parameter.SearchText;
        }

        vm.PendingNavigationTarget = parameter?.Target;

        // Showing the view and requerying run in the background without being awaited, so the
        // command reports Completed before the view appears. Any fault is passed to HandleFaulted.
        Task.Run(async () =>
        {
            await CommandContext.NavigationService.Show(vm);
            await CommandContext.CommandManager
                .InvalidateAll(forceFullRequery: true);
        }).HandleFaulted();

        return Task.FromResult(CommandResult.Completed);
    }
}
