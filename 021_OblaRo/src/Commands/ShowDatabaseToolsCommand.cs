/*
 * Shows the database tools dialog, reusing one that is already shown if found, and can preselect a
 * tool page chosen by the Type parameter. The parameter is tested against the runtime types of the
 * backup, first-aid and optimize models in that order, so the first match wins. Only a newly
 * created view model is shown and awaited.
 */
using OblaRo.Threading;
using OblaRo.ViewModels.Diagnostics;
using System;
using System.Threading.Tasks;

#nullable enable

namespace OblaRo.Commands;

/// <summary>
/// This command shows the database tools view.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowDatabaseToolsCommand))]
public class ShowDatabaseToolsCommand : Command<Type>, IShowDatabaseToolsCommand
{
    private readonly Func<IDatabaseToolsViewModel> _toolsFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShowDatabaseToolsCommand"/> class.
    /// </summary>
    /// <param name="toolsFactory"></param>
    /// <param name="commandContext"></param>
    public ShowDatabaseToolsCommand(Func<IDatabaseToolsViewModel> toolsFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Database Tools";
        _toolsFactory = toolsFactory;
    }
    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(Type? parameter, IExecutionStatus status)
    {
        var didCreate = false;
        var vm = await CommandContext.NavigationService
            .Find<IDatabaseToolsViewModel>(t => t.IsShown);
        if(vm == null)
        {
            didCreate = true;
            vm = _toolsFactory();
        }

        if (parameter != null)
        {
            // Passing typeof(object), for example, always selects the backup model, because every
            // type is assignable to object and backup is checked first.
            if (parameter.IsAssignableFrom(vm.BackupModel.GetType()))
                vm.SelectedToolModel = vm.BackupModel;
            else if (parameter.IsAssignableFrom(vm.FirstAidModel.GetType()))
                vm.SelectedToolModel = vm.FirstAidModel;
            else if (parameter.IsAssignableFrom(vm.OptimizeModel.GetType()))
                vm.SelectedToolModel = vm.OptimizeModel;
        }

        // A found instance is already on screen, so it only gets its new selection and the command
        // returns at once.
        if (didCreate)
            await vm.ShowDialog();

        return CommandResult.Completed;
    }
}
