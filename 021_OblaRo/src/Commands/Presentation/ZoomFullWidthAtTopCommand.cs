/*
 * Fits the active media to full width, anchored at the top, as an undoable change. With
 * HasFeature_Obsidian it passes FullWidthAtTopFit to the base path; that fit pairs the
 * FullWidthAtTop range with top vertical alignment. Otherwise it calls ShowFullWidthAtTop on the
 * active pane's media.
 */
using OblaRo.ViewModels.Presentation;
using OblaRo.Drawing;
namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IZoomFullWidthAtTopCommand))]
public class ZoomFullWidthAtTopCommand : ZoomFullCommandBase, IZoomFullWidthAtTopCommand
{
    public ZoomFullWidthAtTopCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Full Width";
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (viewModel == null)
            return Task.FromResult(CommandResult.Cancelled);

        if (Globals.HasFeature_Obsidian)
            return ExecuteObsidian(viewModel, FullWidthAtTopFit);

        if (!viewModel.IsMediaLoaded)
            return Task.FromResult(CommandResult.Cancelled);

        var media = viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia;
        // Without pane media nothing changes, yet Completed is still returned.
        if (media != null)
        {
            var change = FitLayout.ShowFullWidthAtTop(media);
            viewModel.AddUndoAction(change, this);
        }

        return Task.FromResult(CommandResult.Completed);
    }
}
