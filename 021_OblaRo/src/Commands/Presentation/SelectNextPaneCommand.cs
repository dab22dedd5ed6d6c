/*
 * Lets the user move focus to the next pane of the presentation view model. The availability check
 * counts panes from one of two sources, chosen by the Obsidian feature flag. Execution hands the
 * actual move to the view model's SetNextPaneActive.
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
    /// Defines a command that selects the next pane in the presentation window.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(ISelectNextPaneCommand) })]
    public class SelectNextPaneCommand : PresentationViewModelCommandBase, ISelectNextPaneCommand
    {
         
        #region Constructors

        public SelectNextPaneCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Select Next Pane";
        }

        #endregion

        #region PresentationViewModelCommandBase

        protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
        {
            // With the Obsidian feature, panes are the children of the first visual in the
            // composition tree that matches IsPanes. Otherwise the media container's pane list is
            // used.
            if (Globals.HasFeature_Obsidian)
            {
                if (parameter == null) return false;
                var panes = parameter.ContentHost.State.Composition.Root.FindFirstVisual(v => v.IsPanes());
                // A missing panes visual counts as zero children. One pane or none therefore
                // disables the command, while two children gives 2 > 1 and enables it.
                return (panes?.Children.Length ?? 0) > 1;
            }

            if (parameter == null) return false;
            return parameter.Content.MediaContainer.Panes.Count > 1;
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, OblaRo.Threading.IExecutionStatus status)
        {
            // A null view model is skipped rather than failing, and Completed is still reported.
            viewModel?.SetNextPaneActive();
            return Task.FromResult(CommandResult.Completed);
        }

        #endregion
    }
}
