/*
 * Adds no pane logic of its own. Both the availability check and the execution are forwarded to
 * the SelectNextPane command, which is reached through the shared command manager. As a result,
 * this alternate command follows the same rules for when a next pane can be chosen.
 */
using System.Threading.Tasks;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Defines a command that selects the next pane in the presentation window.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ISelectNextPane2Command) })]
    public class SelectNextPane2Command : PresentationViewModelCommandBase, ISelectNextPane2Command
    {
         
        #region Constructors

        public SelectNextPane2Command(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Select Next Pane (Alternate)";
        }

        #endregion

        #region PresentationViewModelCommandBase

        protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
        {
            // Only the view model is passed on. The case context received here is not forwarded to
            // the target command.
            return CommandContext.CommandManager.Commands.Presentation.SelectNextPane.CanExecute(viewModel);
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, OblaRo.Threading.IExecutionStatus status)
        {
            // Returns the target command's task directly, so the result reported is whatever that
            // command's execution yields.
            return CommandContext.CommandManager.Commands.Presentation.SelectNextPane.Execute(viewModel);
        }

        #endregion
    }
}
