/*
 * Fits the active media to full width, anchored at the bottom of the page, as an undoable change.
 * With HasFeature_Obsidian it passes FullWidthAtBottomFit to the base path; that fit pairs the
 * FullWidthAtBottom range with bottom vertical alignment. Otherwise it calls ShowFullWidthAtBottom
 * on the active pane's media.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IZoomFullWidthAtBottomCommand))]
public class ZoomFullWidthAtBottomCommand : ZoomFullCommandBase, IZoomFullWidthAtBottomCommand
{
    public ZoomFullWidthAtBottomCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Full Width at Bottom of Page";
        // Str.Nl breaks the label into two lines for places that show the multi-line name.
        DisplayNameMultiLine = "Full Width" + Str.Nl + "at Bottom of Page";
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (viewModel == null)
            return Task.FromResult(CommandResult.Cancelled);

        if (Globals.HasFeature_Obsidian)
            return ExecuteObsidian(viewModel, FullWidthAtBottomFit);

        if (!viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        var media = viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia;
        // There is no script-canvas fallback here: without pane media nothing changes, yet
        // Completed is still returned.
        if (media != null)
        {
            var change = FitLayout.ShowFullWidthAtBottom(media);
            viewModel.AddUndoAction(change, this);
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
