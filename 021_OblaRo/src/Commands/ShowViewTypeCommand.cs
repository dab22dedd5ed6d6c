using System;
using System.Threading.Tasks;
using Autofac;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/// <summary>
/// Command to present the specified view model type.
/// For editors and tools use <see cref="IShowWindowCommands.ShowWindowContextCommand" />.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowViewTypeCommand))]
public class ShowViewTypeCommand : Command<Type>, IShowViewTypeCommand
{
    /// <summary>Initializes a new instance of the <see cref="ShowViewTypeCommand" /> class.</summary>
    /// <param name="commandContext">The command context.</param>
    /// <param name="lifetimeScope">The lifetime scope.</param>
    public ShowViewTypeCommand(ICommandContext commandContext, ILifetimeScope lifetimeScope)
        : base(commandContext)
    {
        _lifetimeScope = lifetimeScope;

        DisplayName = "Show View";
        ExecutionRequires.ElapsedSinceLastExecution = TimeSpan.Zero;
        IncludeInSearch = false;
    }

    private readonly ILifetimeScope _lifetimeScope;

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(Type viewModelType, IExecutionStatus status)
    {
        // A resolved object that is not an IViewModel becomes null here and falls through to the
        // default branch.
        var viewModel = _lifetimeScope.Resolve(viewModelType) as IViewModel;
        switch (viewModel)
        {
            case IDockableViewModel dockableVM:
                await CommandContext.NavigationService.Show(dockableVM, DockPosition.RightSidebar);
                break;
            case IDialogViewModel dialogVM:
                await dialogVM.ShowDialog();
                break;
            case IWindowViewModel windowVM:
                await CommandContext.NavigationService.Show(windowVM);
                break;
            default:
                // Reached for null or for a view model of none of the three kinds.
                Guard.ThrowUnexpected();
                break;
        }

        return CommandResult.Completed;
    }
}
