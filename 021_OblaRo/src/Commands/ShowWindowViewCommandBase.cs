using System;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;

/// <summary>
/// Base class for commands that show windows.
/// </summary>
/// <typeparam name="TViewModel">The type of the window view model.</typeparam>
public abstract class ShowWindowViewCommandBase<TViewModel> : ShowWindowViewCommandBase<object, TViewModel>
    where TViewModel : IWindowViewModel
{
    /// <summary>Initializes a new instance of the <see cref="ShowWindowViewCommandBase{TViewModel}" /> class.</summary>
    /// <param name="factory">The window view model factory.</param>
    /// <param name="commandContext">The command context.</param>
    protected ShowWindowViewCommandBase(Func<TViewModel> factory, ICommandContext commandContext)
        : base(factory, commandContext)
    {
    }
}

/// <summary>
/// Base class for commands that show windows.
/// </summary>
/// <typeparam name="TParameter">The type of the parameter expected by the command.</typeparam>
/// <typeparam name="TViewModel">The type of the window view model.</typeparam>
public abstract class ShowWindowViewCommandBase<TParameter, TViewModel> : Command<TParameter>
    where TParameter : class
    where TViewModel : IWindowViewModel
{
    /// <summary>Initializes a new instance of the <see cref="ShowWindowViewCommandBase{TParameter,TViewModel}" /> class.</summary>
    /// <param name="factory">The window view model factory.</param>
    /// <param name="commandContext">The command context.</param>
    protected ShowWindowViewCommandBase(Func<TViewModel> factory, ICommandContext commandContext) : base(commandContext)
    {
        _factory = factory;

        // Showing these windows is not gated on ExecutionRequires.ValidLicense.
        ExecutionRequires.ValidLicense = false;
        IncludeInSearch = false;
    }

    private readonly Func<TViewModel> _factory;

    /// <inheritdoc />
    protected override Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus status)
    {
        // The factory is invoked on every execution, and the command parameter plays no part in
        // which view model is shown.
        var viewModel = _factory.Invoke();
        // Show is not awaited, so the command completes as soon as the window is requested;
        // failures of the show task go to HandleFaulted instead of this command's result.
        CommandContext.NavigationService.Show(viewModel).HandleFaulted();
        return Task.FromResult(CommandResult.Completed);
    }
}
