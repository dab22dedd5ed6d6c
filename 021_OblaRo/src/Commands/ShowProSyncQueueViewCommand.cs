/*
 * Creates a queue view model bound to the case context that the case-scoped base supplies, then
 * shows it through the navigation service.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Designations;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace OblaRo.Commands;

[ServiceRegistration(new[] { typeof(IShowProSyncQueueViewCommand) }, CreationPolicy.Singleton)]
public class ShowProSyncQueueViewCommand : CaseScopedCommand, IShowProSyncQueueViewCommand
{
    private readonly Func<ICaseContext, IProSyncQueueViewModel> _queueFactory;

    public ShowProSyncQueueViewCommand(Func<ICaseContext, IProSyncQueueViewModel> queueFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show ProSync Queue";
        _queueFactory = queueFactory;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICaseContext caseContext, IExecutionStatus status)
    {
        // A new view model is built on each execution, from the case context passed in rather than
        // one stored on the command.
        var vm = _queueFactory(caseContext);

        await CommandContext.NavigationService.Show(vm);

        return CommandResult.Completed;
    }
}
