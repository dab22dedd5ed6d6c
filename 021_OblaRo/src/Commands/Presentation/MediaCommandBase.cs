/*
 * Base for commands that change the media shown in a presentation view model, with two paths
 * chosen by Globals.HasFeature_Obsidian. With the flag set, the command is available only when the
 * base check passes and a media visual exists in the composition tree, and the work goes to
 * UpdateObsidian. Without it, the active pane's active media must exist and is passed to Update.
 * TryPrepareParameter falls back to the presentation viewer when the base cannot resolve a view
 * model.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Graphics;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public abstract class MediaCommandBase
    : PresentationViewModelCommandBase
{
    public MediaCommandBase(ICommandContext commandContext)
        : base(commandContext)
    { }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
    {
        if (Globals.HasFeature_Obsidian) {
            return base.CanExecuteOverride(viewModel, caseContext) &&
                viewModel.ContentHost.State.Composition.Root.FindFirstVisual(v => v.IsMedia()) is not null;
        }
        else {
            // This path ignores the base check and needs only the active pane's active media.
            return viewModel?.Content.ActivePane?.ActiveMedia is not null;
        }
    }

    protected override bool TryPrepareParameter(ref IPresentationViewModel? viewModel)
    {
        // The viewer is consulted only when base resolution fails, and only while it is shown.
        if (base.TryPrepareParameter(ref viewModel)) return true;
        if (CommandContext.NavigationService.Presentation.Viewer.IsShown) {
            viewModel = CommandContext.NavigationService.Presentation.Viewer;
            return true;
        }
        return false;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian) {
            return viewModel is not null ? await UpdateObsidian(viewModel, caseContext) : CommandResult.Cancelled;
        }
        else {
            var media = viewModel?.Content.ActivePane?.ActiveMedia;
            // No active media ends the command as Cancelled, so Update is never called with null.
            if (media is null) return CommandResult.Cancelled;
            await Update(media, viewModel!, caseContext);
            return CommandResult.Completed;
        }
    }

#pragma warning disable CA1405
    protected abstract Task Update(MediaDrawing media, IPresentationViewModel viewModel, ICaseContext? caseContext);
    protected abstract Task<CommandResult> UpdateObsidian(IPresentationViewModel viewModel, ICaseContext? caseContext);
#pragma warning restore CA1405
}
