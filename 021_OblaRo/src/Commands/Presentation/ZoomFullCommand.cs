/*
 * Resets zoom so the whole of the active media is visible, and records the change for undo. With
 * HasFeature_Obsidian it passes FullFit to the base class's composition path. Otherwise it fits
 * the active pane's media. If there is no such media and the canvas is a script canvas, it fits
 * the first AudiovisualDrawing in its video container instead.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IZoomFullCommand))]
public class ZoomFullCommand : ZoomFullCommandBase, IZoomFullCommand
{
    public ZoomFullCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Reset Zoom";
        Priority = 1;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        // A null view model cancels before either feature path can dereference it.
        if (viewModel == null)
            return Task.FromResult(CommandResult.Cancelled);

        if (Globals.HasFeature_Obsidian)
            return ExecuteObsidian(viewModel, FullFit);

        // The legacy path also cancels when no media is loaded, even though availability already
        // checks this.
        if (!viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        var media = viewModel.ActiveCanvas?.ActivePane?.ActiveMedia;
        if (media != null)
        {
            var change = FitLayout.ShowAll(media);
            viewModel.AddUndoAction(change, this);
        }
        else if (viewModel.ActiveCanvas is IScriptCanvas scriptCanvas)
        {
            var videoElement = scriptCanvas.VideoElementContainer.FindFirstDescendant<AudiovisualDrawing>();
            // The video element is reset only when it uses a FitLayout not already at full bounds,
            // so no undo entry is added when nothing would change.
            if (videoElement != null && videoElement.Layout is FitLayout layout && !layout.FitRange.IsFullBounds)
            {
                var change = FitLayout.ShowAll(videoElement);
                viewModel.AddUndoAction(change, this);
            }
        }

        // Completed is returned even when neither branch found anything to change.
        return Task.FromResult(CommandResult.Completed);
    }
}
