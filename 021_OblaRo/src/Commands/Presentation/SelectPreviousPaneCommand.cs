/*
 * Lets the user move focus back to the previous pane of the presentation view model. The pane
 * count that decides availability comes from the composition tree under the Obsidian feature flag,
 * and from the media container otherwise. Execution delegates the move to the view model's
 * SetPreviousPaneActive.
 */
using System.Threading.Tasks;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Collections;
using OblaRo.Graphics;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Defines a command that selects the previous pane in the presentation window.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ISelectPreviousPaneCommand) })]
    public class SelectPreviousPaneCommand : PresentationViewModelCommandBase, ISelectPreviousPaneCommand
    {
         
        #region Constructors

        public SelectPreviousPaneCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Select Previous Pane";
        }

        #endregion

        #region PresentationViewModelCommandBase

        protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
        {
            // Under Obsidian, the panes are found as the first visual matching IsPanes, and its
            // children are counted.
            if (Globals.HasFeature_Obsidian)
            {
                if (parameter == null) return false;
                var panes = parameter.ContentHost.State.Composition.Root.FindFirstVisual(v => v.IsPanes());
                // When no panes visual exists, the count falls back to zero. More than one pane is
                // needed, for example 3 > 1 enables the command and 1 does not.
                return (panes?.Children.Length ?? 0) > 1;
            }

            if (parameter == null) return false;
            return parameter.Content.MediaContainer.Panes.Count > 1;
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, OblaRo.Threading.IExecutionStatus status)
        {
            // Nothing happens for a null view model, yet the command reports Completed rather than
            // Cancelled.
            viewModel?.SetPreviousPaneActive();
            return Task.FromResult(CommandResult.Completed);
        }

        #endregion
    }
}
