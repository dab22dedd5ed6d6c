/*
 * Copies the presentation's rendered content to the clipboard as an image, then tells the user
 * whether the viewer or the presentation was copied. Under Obsidian, the content host captures a
 * full raw raster, which goes straight to the clipboard. Otherwise every descendant media drawing
 * is loaded first, and the renderer then copies at the capture resolution. The minimum vertical
 * resolution setting is raised to that capture value for the duration and restored afterwards.
 */
using OblaRo.Graphics.Composition;
using OblaRo.Media;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICopyCanvasAsImageCommand))]
public class CopyCanvasAsImageCommand : PresentationViewModelCommandBase, ICopyCanvasAsImageCommand
{
    readonly IClipboard _clipboard;

    public CopyCanvasAsImageCommand(
        IClipboard clipboard,
        ICommandContext commandContext)
        : base(commandContext)
    {
        _clipboard = clipboard;

        DisplayName = "Copy Presentation as Image";
        DisplayNameMultiLine = "Copy Presentation" + Str.Nl + "as Image";
        Category = CommandCategory.Presentation;
        IsLongRunning = true;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        // The command is always enabled. A null view model is handled in ExecuteOverride, which
        // cancels.
        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        if (viewModel is null)
            return CommandResult.Cancelled;

        if (Globals.HasFeature_Obsidian)
        {
            using Raster raster = await viewModel.ContentHost.Capture(RasterEncoding.Raw, CaptureContent.Full, status.CancellationToken);
            await _clipboard.Set(raster);
        }
        else
        {
            // when there is no active canvas -> go away
            if (viewModel.Content.Renderer is null)
                return CommandResult.Cancelled;

            var media = viewModel.Content.DescendantMediaDrawings;

            int rez = CommandContext.AppSettings.Presentation.CaptureVerticalResolution;
            int originalRez = CommandContext.AppSettings.Presentation.MinVerticalResolution;

            // The finally block restores the saved value even if loading, copying or cancellation
            // throws. Example: with a capture value of 2160 and a minimum of 720, the setting is
            // 2160 during the copy and 720 afterwards.
            CommandContext.AppSettings.Presentation.MinVerticalResolution = rez;
            try
            {
                // This fixed 500 ms wait does not observe the cancellation token.
                await Task.Delay(500);
                // All media load at the same time. If any load fails, WhenAll throws and the copy
                // is skipped.
                await Task.WhenAll(media.Select(m => m.LoadSource(viewModel.PresentationContext, status.CancellationToken)));

                await viewModel.Content.Renderer.CopyToClipboard(rez);
            }
            finally
            {
                CommandContext.AppSettings.Presentation.MinVerticalResolution = originalRez;
            }
        }

        // A reference comparison with the navigation service's viewer chooses the message. Any
        // other view model gets the presentation wording.
        if (viewModel == this.CommandContext.NavigationService.Presentation.Viewer)
        {
            this.CommandContext.Messenger.Notify("Copied viewer content to clipboard.");
        }
        else
        {
            this.CommandContext.Messenger.Notify("Copied presentation content to clipboard.");
        }

        return CommandResult.Completed;
    }
}
