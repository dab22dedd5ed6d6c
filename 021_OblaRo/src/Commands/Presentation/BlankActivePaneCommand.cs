/*
 * Toggles the blanked state of the active presentation pane and records it as an undoable action.
 * When the Obsidian feature is on, it works on a scene composition: it finds the active pane's
 * visual by semantic key, flips its visibility through the composer, attaches the resulting
 * composition, pauses media if the blanked pane holds the clock-driving media, and registers undo
 * with the old and new compositions. Otherwise it works on content drawings, blanking or
 * unblanking the chosen drawing, then clearing selection and restoring hotkey focus for display
 * view models.
 */
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
    /// <summary>
    /// Blanks/Unblanks the active pane of the presentation.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IBlankActivePaneCommand))]
    public class BlankActivePaneCommand : PresentationViewModelCommandBase, IBlankActivePaneCommand
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BlankActivePaneCommand" /> class.
        /// </summary>
        /// <param name="commandContext">The command context.</param>
        public BlankActivePaneCommand(ICommandContext commandContext)
            : base(commandContext)
        {
            DisplayName = "Blank Active Pane";
            Category = CommandCategory.Presentation;
        }

        /// <summary>
        /// Handles if can execute.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="caseContext"></param>
        /// <returns></returns>
        protected override bool CanExecuteOverride(IPresentationViewModel parameter, ICaseContext caseContext)
        {
            // Always enabled; a null view model is instead handled by returning Cancelled from
            // ExecuteOverride.
            return true;
        }

        /// <summary>
        /// Handles execute.
        /// </summary>
        /// <param name="viewModel"></param>
        /// <param name="caseContext"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
        {
            if (viewModel is null)
                return CommandResult.Cancelled;

            // Obsidian
            if (Globals.HasFeature_Obsidian)
            {
                var host = viewModel.ContentHost;
                var composition = host.State.Composition;
                // The pane index is both the key used to find the pane visual and the target of
                // the visibility command.
                var paneIndex = PresentationSceneReader.GetActivePaneIndex(host.State);
                var paneVisual = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));
                if (paneVisual is null)
                    return CommandResult.Cancelled;

                // Flips the current state: a visible pane is hidden (blanked) and a hidden pane is
                // shown again.
                var cmd = new SetPaneVisibilityCommand(paneIndex, !paneVisual.IsVisible);
                // If the composer rejects the command, nothing is attached, paused or recorded.
                if (!viewModel.ViewModelContext.Composer.TryApply(composition, cmd, out var newComposition))
                    return CommandResult.Cancelled;

                // paneVisual still comes from the old composition, so its IsVisible below is the
                // state before the toggle; e.g. a pane that was visible yields a pause check and
                // the title "Blank Active Pane".
                host.Attach(newComposition, AttachMode.PreserveClocks);

                // When blanking, npause media (if any)
                if (paneVisual.IsVisible && composition.MediaClockDriver is SemanticKey mediaKey && paneVisual.FindFirstVisual(mediaKey) is not null)
                    host.Post(new PauseMessage());

                // AddUndoAction handles the not-undo/redo case
                var title = paneVisual.IsVisible ? "Blank Active Pane" : "Unblank Active Pane";
                // Both compositions are passed so undo and redo can swap between them on the same
                // host.
                viewModel.AddUndoAction(composition, newComposition, host, new UserAction(title));

                return CommandResult.Completed;
            }

            // Content
            var currentContent = viewModel?.Content;
            if (currentContent is null)
                return CommandResult.Cancelled;

            // Find the drawing we need to blank/unblank
            var activeDrawing = currentContent.ActivePane?.Children?.FirstOrDefault();
            // Only a MediaDrawing qualifies here; any other first child leaves drawing null.
            CanvasDrawing drawing = activeDrawing as MediaDrawing;
            // Captured before blanking; only display view models get selection cleared and focus
            // restored.
            bool shouldResetSelection = viewModel is IPresentationDisplayViewModel;
            // A script canvas playing a designation animation falls back to blanking the whole
            // canvas when its media container holds no MediaDrawing.
            if (currentContent.ActiveCanvas is ScriptCanvas scriptCanvas && scriptCanvas.CurrentScene is DesignationAnimation)
            {
                var mediaDrawing = scriptCanvas.MediaContainer?.FindDescendants<MediaDrawing>().FirstOrDefault();
                if (mediaDrawing is null)
                    drawing = currentContent.ActiveCanvas;
            }
            if (drawing is null)
                return CommandResult.Cancelled;

            // Blank/unblank the active pane
            if (currentContent.IsBlanked(drawing))
            {
                // Unblanking returns its change directly, while blanking below is awaited before
                // the undo action is added.
                var change = currentContent.Unblank(drawing);
                viewModel.AddUndoAction(change, new UserAction("Unblank Active Pane"));
            }
            else
            {
                var change = await currentContent.Blank(drawing);
                viewModel.AddUndoAction(change, new UserAction("Blank Active Pane"));

                // Reset selection (if needed)
                if (shouldResetSelection)
                    viewModel.PresentationContext.ClearDrawingSelection();
            }

            // Ensure focus returns to the active presentation display view model
            bool hotkeyFocusIntact = CommandContext.NavigationService.HotkeyFocusedViewModel is IPresentationDisplayViewModelBase;
            // Focus is moved only when hotkey focus is not already on a presentation display view
            // model.
            if (shouldResetSelection && !hotkeyFocusIntact)
            {
                var activePresentation = viewModel.PresentationContext.Displays.FirstOrDefault(d => d.IsSelected);
                // If no display is selected, focus is left unchanged.
                if (activePresentation is not null)
                    await CommandContext.NavigationService.SetFocus(activePresentation, hasFocus: true);
            }

            // Return success
            return CommandResult.Completed;
        }
    }
}
