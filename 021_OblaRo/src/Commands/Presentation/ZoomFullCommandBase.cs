/*
 * Base for the zoom-reset commands: it holds the Fit presets they use, decides availability, and
 * runs the HasFeature_Obsidian path. That path locates the media in the active pane of the host's
 * composition. It then asks the composer to apply a CropVisualCommand with an empty geometry and
 * the chosen Fit, attaches the result to the host, and records the before and after compositions
 * for undo. Without the flag, availability only needs loaded media.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
namespace OblaRo.Commands.Presentation;

public abstract class ZoomFullCommandBase(ICommandContext commandContext) : PresentationViewModelCommandBase(commandContext)
{
    /// <summary>
    /// Each preset builds a new Fit on every read, so commands never share one instance.
    /// </summary>
    protected static Fit FullFit => new();

    protected static Fit FullWidthAtTopFit => new()
    {
        FitRange = new(Drawing.FitLayout.FullWidthAtTop),
        VerticalAlign = VerticalAlign.Top
    };

    protected static Fit FullWidthAtBottomFit => new()
    {
        FitRange = new(Drawing.FitLayout.FullWidthAtBottom),
        VerticalAlign = VerticalAlign.Bottom
    };

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (!base.CanExecuteOverride(viewModel, caseContext))
                return false;
            // viewModel is dereferenced only once the base check has passed.
            var host = viewModel!.ContentHost;
            // The command is enabled only when some visual in the composition tree is media.
            return host.State.Composition.Root.FindFirstVisual(v => v.IsMedia()) != null;
        }
        if (viewModel == null)
            return false;
        return viewModel.IsMediaLoaded;
    }

    protected Task<CommandResult> ExecuteObsidian(IPresentationViewModel viewModel, Fit fit)
    {
        var host = viewModel.ContentHost;
        var composition = host.State.Composition;
        var paneMedia = PresentationSceneReader.FindPaneMedia(composition, PresentationSceneReader.GetActivePaneIndex(host.State));
        if (paneMedia == null)
            return Task.FromResult(CommandResult.Cancelled);
        // If the composer rejects the crop, the command cancels and the host keeps its current
        // composition.
        var command = new CropVisualCommand(paneMedia.Id, Geometry.Empty.Instance, fit);
        if (!viewModel.ViewModelContext.Composer.TryApply(composition, command, out var proposed))
            return Task.FromResult(CommandResult.Cancelled);
        // The proposed composition is attached first; the undo entry then gets both the prior and
        // the new composition along with the host.
        host.Attach(proposed);
        viewModel.AddUndoAction(composition, proposed, host, this);
        return Task.FromResult(CommandResult.Completed);
    }
}
