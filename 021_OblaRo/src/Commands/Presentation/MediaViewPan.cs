/*
 * Pans the active pane's fitted media to the top or bottom of its normalized view range. It finds
 * that media in the host's composition, rebuilds its fit with a moved range and matching vertical
 * alignment, and applies this through the composer as a crop command. On success the host gets the
 * new presentation and undo records old and new.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

internal static class MediaViewPan
{
    internal static CommandResult PanToEdge(
        IPresentationViewModel? viewModel,
        bool toTop,
        ICommand command)
    {
        var host = viewModel?.ContentHost;
        if (host is null)
        {
            return CommandResult.Cancelled;
        }

        var state = host.State;
        var presentation = state.Composition;
        var paneMedia = PresentationSceneReader.FindPaneMedia(presentation,
            PresentationSceneReader.GetActivePaneIndex(state));
        if (paneMedia is null)
        {
            return CommandResult.Cancelled;
        }

        // Only a Fit layout whose clipping mask has empty bounds is panned; anything else cancels.
        if (paneMedia.Layout is not (OblaRo.Graphics.Layout.Fit fit) || !paneMedia.ClippingMask.Bounds.IsEmpty)
        {
            return CommandResult.Cancelled;
        }

        var view = fit.FitRange.NormalizedViewBounds;
        // A zero-size view, or one covering the full height, has nowhere to move, so it completes
        // unchanged.
        if (view.Width <= 0f || view.Height <= 0f || view.Height >= 1f)
        {
            return CommandResult.Completed;
        }

        // For the bottom edge, a height of 0.4 gives Y = 0.6.
        var y = toTop ? 0f : 1f - view.Height;
        // A view within 0.0005 of the target already counts as there, so no undo step is recorded.
        if (Math.Abs(y - view.Y) < 0.0005f)
        {
            return CommandResult.Completed;
        }

        // The view is aligned to the edge it moves to, as Full Width at Top and at Bottom align it.
        var panned = fit with
        {
            FitRange = new Viewport(new Extent(
                view.X,
                y,
                view.Width,
                view.Height)),
            VerticalAlign = toTop ? VerticalAlign.Top : VerticalAlign.Bottom
        };

        var cropCommand = new CropVisualCommand(
            paneMedia.Id,
            paneMedia.ClippingMask,
            panned);
        // A failed apply cancels and leaves the host and undo history untouched.
        if (!viewModel!.ViewModelContext.Composer.TryApply(
            presentation,
            cropCommand,
            out var newPresentation))
        {
            return CommandResult.Cancelled;
        }

        host.Attach(newPresentation);
        viewModel.AddUndoAction(presentation, newPresentation, host, command);
        return CommandResult.Completed;
    }
}
