/*
 * Scrolls the active presentation content to its bottom edge. When Globals.HasFeature_Obsidian is
 * set it goes through MediaViewPan; otherwise it uses a pan interaction on the active pane's media
 * and records the result as an undoable change.
 */
using System.Threading.Tasks;
using System.Windows;
using OblaRo;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class ScrollDownCommand : PresentationViewModelCommandBase, IScrollDownCommand
    {
        public ScrollDownCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Scroll to Bottom";
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            if (Globals.HasFeature_Obsidian)
            {
                // false selects the bottom edge; ScrollUpCommand passes true for the top.
                return Task.FromResult( MediaViewPan.PanToEdge(viewModel, false, this) );
            }
            else
            {
                var pane = viewModel?.Content.ActivePane?.ActiveMedia;

                if (pane == null)
                {
                    // Without an active pane or media there is nothing to pan, so the command
                    // cancels.
                    return Task.FromResult( CommandResult.Cancelled );
                }

                var drawingInteraction = pane.BeginInteraction<PanInteraction>(((IHasCanvasContext)viewModel).CanvasContext);

                drawingInteraction.PanToBottom();

                // Ending the interaction yields the change that is pushed to the undo history, so
                // the scroll can be reverted.
                var change = drawingInteraction.End();

                viewModel?.AddUndoAction(change, this);

                return Task.FromResult( CommandResult.Completed );
            }
        }
    }
}
