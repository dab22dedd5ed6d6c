using System;
using System.Threading.Tasks;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// An alternate command that shows the previous media by delegating to the show previous command.
/// </summary>
/// <seealso cref="PresentationViewModelCommandBase" />
/// <seealso cref="IShowPreviousL2Media2Command" />
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousL2Media2Command))]
public class ShowPreviousL2Media2Command : PresentationViewModelCommandBase, IShowPreviousL2Media2Command
{
    // ---------------------------------------------------------------------------------
    #region Constructors
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Initializes a new instance of the <see cref="ShowPreviousL2Media2Command"/> class.
    /// </summary>
    /// <param name="commandContext">The <see cref="ICommandContext"/> to be injected.</param>
    public ShowPreviousL2Media2Command(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Show Previous (Alternate)";
        // Repeats arriving during execution are dropped for the shared L2MediaNavigation window.
        DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
    }


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Methods
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Determines whether this instance can execute.
    /// </summary>
    /// <param name="viewModel">The presentation view model.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <returns>
    ///   <c>true</c> if this instance can execute; otherwise, <c>false</c>.
    /// </returns>
    protected override bool CanExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        // This command mirrors the enablement of ShowPreviousL2Media. The cast throws
        // InvalidCastException if the registered command does not implement ICommand of
        // IPresentationViewModel.
        return ((ICommand<IPresentationViewModel>)CommandContext.CommandManager.Commands.Presentation.ShowPreviousL2Media).CanExecute(viewModel);
    }


    /// <summary>
    /// Executes the command against the specified view model.
    /// </summary>
    /// <param name="viewModel">The presentation view model.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        // The delegated command's result is returned unchanged, so this command adds no behaviour
        // of its own beyond its display name and repeat window.
        return await ((ICommand<IPresentationViewModel>)CommandContext.CommandManager.Commands.Presentation.ShowPreviousL2Media).Execute(viewModel);
    }


    // ---------------------------------------------------------------------------------
    #endregion
}
