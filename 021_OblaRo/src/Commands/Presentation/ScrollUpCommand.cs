/*
 * Scrolls the active presentation content to its top edge. When Globals.HasFeature_Obsidian is set
 * it goes through MediaViewPan; otherwise it uses an undoable pan interaction on the active pane's
 * media.
 */
using System.Threading.Tasks;
using System.Windows;
using OblaRo;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class ScrollUpCommand : PresentationViewModelCommandBase, IScrollUpCommand
    {
        public ScrollUpCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Scroll to Top";
        }

        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            if (Globals.HasFeature_Obsidian)
            {
                // true selects the top edge, the opposite of ScrollDownCommand.
                return Task.FromResult(MediaViewPan.PanToEdge(viewModel, true, this));
            }
            else
            {
                var pane = viewModel?.Content.ActivePane?.ActiveMedia;

                // A missing active pane or media cancels without changes.
                if (pane == null)
                {
                    return Task.FromResult( CommandResult.Cancelled );
                }

                // viewModel must implement IHasCanvasContext here; the cast throws otherwise.
                var drawingInteraction = pane.BeginInteraction<PanInteraction>(((IHasCanvasContext)viewModel).CanvasContext);

                drawingInteraction.PanToTop();

                // The change returned by End is added to the view model's undo history.
                var change = drawingInteraction.End();

                viewModel?.AddUndoAction(change, this);

                return Task.FromResult( CommandResult.Completed );
            }
        }
    }
}
