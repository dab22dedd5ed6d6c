/*
 * Scrolls transcript text one configured step upward, mirroring ScrollTextDownCommand except for
 * direction. The Globals.HasFeature_Obsidian path delegates to TranscriptTextScroll. The other
 * path pans the first user-pannable ScrollingTextDrawing by the positive step size and records the
 * result for undo, or cancels the interaction when panning fails.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    [ServiceRegistration(CreationPolicy.Singleton)]
    public class ScrollTextUpCommand : PresentationViewModelCommandBase, IScrollTextUpCommand
    {
        public ScrollTextUpCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Scroll Text Upward";
        }


        protected override bool CanExecuteOverride(IPresentationViewModel? parameter, ICaseContext caseContext)
        {
            if (Globals.HasFeature_Obsidian)
            {
                // Whenever that flag is set, enablement comes from TranscriptTextScroll regardless
                // of any ScrollingTextDrawing.
                return TranscriptTextScroll.HasTranscriptText(parameter);
            }
            else
            {
                var scrollingTextDrawing = parameter?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();

                if (scrollingTextDrawing == null || !scrollingTextDrawing.CanUserPan)
                {
                    return false;
                }

                return true;
            }
        }


        protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            if (Globals.HasFeature_Obsidian)
            {
                // false requests an upward scroll, the opposite of the downward command's true.
                return Task.FromResult(TranscriptTextScroll.Scroll(viewModel, false, this.CommandContext.AppSettings.Presentation.TranscriptTextSettings));
            }
            else
            {
                var scrollingTextDrawing = viewModel?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();

                // The null test on viewModel guards the IHasCanvasContext cast and the undo call
                // that follow.
                if (scrollingTextDrawing == null || !scrollingTextDrawing.CanUserPan || viewModel == null)
                {
                    return Task.FromResult(CommandResult.Cancelled);
                }

                // Unlike the downward command, the step is used as is: a step size of 30 gives the
                // offset (0, 30).
                var vgap = this.CommandContext.AppSettings.Presentation.TranscriptTextSettings.ScrollingTextStepSize;
                // Written as Spatial.Vector because this file has no using for that namespace; it
                // resolves through the enclosing OblaRo namespace.
                var l = new Spatial.Vector(0, vgap);

                var drawingInteraction = scrollingTextDrawing.BeginInteraction<PanTextInteraction>(((IHasCanvasContext)viewModel).CanvasContext);

                var success = drawingInteraction.Pan(ref l);

                if (!success)
                {
                    // A failed pan is cancelled rather than ended, so nothing reaches the undo
                    // history.
                    drawingInteraction.Cancel();
                    return Task.FromResult(CommandResult.Cancelled);
                }

                var change = drawingInteraction.End();

                viewModel.AddUndoAction(change, this);

                return Task.FromResult(CommandResult.Completed);
            }
        }
    }
}
