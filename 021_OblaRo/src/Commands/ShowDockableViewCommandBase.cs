using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This class performs the common logic for showing any <see cref="IDockableViewModel"/>.
/// </summary>
/// <typeparam name="TViewModel">Represents the dockable view model.</typeparam>
public abstract class ShowDockableViewCommandBase<TViewModel> : ShowDockableViewCommandBase<object, TViewModel>
    where TViewModel : IDockableViewModel
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShowDockableViewCommandBase{TViewModel}"/> class.
    /// </summary>
    /// <param name="factory"></param>
    /// <param name="commandContext"></param>
    protected ShowDockableViewCommandBase(
        Func<TViewModel> factory,
        ICommandContext commandContext) : base(factory, commandContext)
    { }
}

/// <summary>
/// This class performs the common logic for showing any <see cref="IDockableViewModel"/>.
/// </summary>
/// <typeparam name="TParameter">Represents the command parameter.</typeparam>
/// <typeparam name="TViewModel">Represents the dockable view model.</typeparam>
public abstract class ShowDockableViewCommandBase<TParameter, TViewModel> : Command<TParameter>
    where TParameter : class
    where TViewModel : IDockableViewModel
{
    private readonly Func<TViewModel> _factory;

    /// <summary>
    /// Initializes a new instance of the <see cref="ShowDockableViewCommandBase{TParameter, TViewModel}"/> class.
    /// </summary>
    /// <param name="factory"></param>
    /// <param name="commandContext"></param>
    protected ShowDockableViewCommandBase(
        Func<TViewModel> factory,
        ICommandContext commandContext) : base(commandContext)
    {
        _factory = factory;

        // Dockable views open without a valid license; subclasses keep this unless they change it.
        ExecutionRequires.ValidLicense = false;
    }

    /// <inheritdoc />
    protected override Task<CommandResult> ExecuteOverride(TParameter parameter, IExecutionStatus status)
    {
        // A new view model is created on every execution, and the parameter is not used.
        // Subclasses that need it override this method.
        var model = _factory();

        // Show is not awaited, so Completed is returned before the view has finished appearing.
        // HandleFaulted is attached to the task that is not awaited.
        CommandContext.NavigationService.Show(model, DockPosition.Middle).HandleFaulted();
        return Task.FromResult(CommandResult.Completed);
    }
}
