/*
 * Scrolls transcript text one configured step downward. With Globals.HasFeature_Obsidian set, both
 * the enablement check and the scroll go through TranscriptTextScroll. Otherwise the first
 * ScrollingTextDrawing among the content's descendants is panned by the negated step inside a
 * PanTextInteraction. That interaction is ended and recorded for undo, or cancelled when the pan
 * fails.
 */
using System.Linq;
using System.Threading.Tasks;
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
    public class ScrollTextDownCommand : PresentationViewModelCommandBase, IScrollTextDownCommand
    {
        public ScrollTextDownCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Scroll Text Downward";
        }


        protected override bool CanExecuteOverride(IPresentationViewModel? parameter, ICaseContext caseContext)
        {
            if (Globals.HasFeature_Obsidian)
            {
                return TranscriptTextScroll.HasTranscriptText(parameter);
            }
            else
            {
                // Only the first ScrollingTextDrawing found is considered, and it must allow user
                // panning.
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
                // true asks for a downward scroll; ScrollTextUpCommand passes false.
                return Task.FromResult(TranscriptTextScroll.Scroll(viewModel, true, this.CommandContext.AppSettings.Presentation.TranscriptTextSettings));
            }
            else
            {
                var scrollingTextDrawing = viewModel?.Content.Descendants.OfType<ScrollingTextDrawing>().FirstOrDefault();

                // Repeats the enablement test; viewModel must also be non-null for the cast and
                // the undo call below.
                if (scrollingTextDrawing == null || !scrollingTextDrawing.CanUserPan || viewModel == null)
                {
                    return Task.FromResult(CommandResult.Cancelled);
                }

                // The step is negated for this direction: a step size of 30 gives the offset (0,
                // -30), while the upward command uses (0, 30).
                var vgap = this.CommandContext.AppSettings.Presentation.TranscriptTextSettings.ScrollingTextStepSize * -1;
                var l = new Vector(0, vgap);

                var drawingInteraction = scrollingTextDrawing.BeginInteraction<PanTextInteraction>(((IHasCanvasContext)viewModel).CanvasContext);

                // The offset is passed by ref, so Pan can alter it; a false result means the pan
                // was not applied.
                var success = drawingInteraction.Pan(ref l);

                if (!success)
                {
                    // Cancelling instead of ending leaves no change and no undo entry.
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
