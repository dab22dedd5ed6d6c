/*
 * Toggles the visibility of the presentation's video and adds an undo entry for each toggle. Under
 * the Obsidian flag, the video is the visual whose key matches the composition's media clock
 * driver. It is hidden or shown by applying a visibility command through the composer and
 * attaching the resulting composition. Otherwise the command flips IsVisible directly on the
 * active pane's audiovisual drawing. Availability is checked again whenever the active media,
 * record selection, playback state or presentation mode changes.
 */
using OblaRo.Drawing;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics;
using OblaRo.Presentation.Commands;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IBlankVideoCommand))]
public class BlankVideoCommand : PresentationViewModelCommandBase, IBlankVideoCommand
{
    public BlankVideoCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Blank Video";
        Category = CommandCategory.Presentation;
        InvalidatesWhen.ActiveMediaChanged = true;
        InvalidatesWhen.RecordSelectionChanged = true;
        InvalidatesWhen.PlaybackStateChanged = true;
        InvalidatesWhen.PresentationModeChanged = true;
        Priority = 1;
    }

    protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext caseContext)
    {
        if (Globals.HasFeature_Obsidian)
        {
            Composition? composition = viewModel?.ContentHost?.State.Composition;
            // On the Obsidian path the command is unavailable while the composition root is
            // hidden, which is the state BlankPresentationCommand produces. It is also unavailable
            // when no driver video exists.
            return composition != null && composition.Root.IsVisible && FindDriverVideo(composition) is not null;
        }

        return viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia is AudiovisualDrawing;
    }

    protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
            // Both branches run synchronously inside the delegate. Nothing in them is awaited.
            if (Globals.HasFeature_Obsidian)
                return ExecuteObsidian(viewModel);

            var activeMedia = viewModel?.ActiveCanvas?.ActivePane?.ActiveMedia as AudiovisualDrawing;
            if (activeMedia is null)
                return CommandResult.Cancelled;

            bool wasVisible = activeMedia.IsVisible;
            activeMedia.IsVisible = !wasVisible;

            // The view model's content info is refreshed right after the flip, before the undo
            // entry is added.
            viewModel?.RefreshContentInfo();

            string actionTitle = wasVisible ? "Hide Video" : "Show Video";

            // The closures capture the drawing and its original value, so the state in between
            // does not matter. Example: if the video was visible, undo sets it to true and redo
            // sets it to false.
            viewModel.UndoService.AddAction(
                () => { activeMedia.IsVisible = wasVisible; },
                () => { activeMedia.IsVisible = !wasVisible; },
                new UserAction(actionTitle));

            return CommandResult.Completed;
        });
    }

    CommandResult ExecuteObsidian(IPresentationViewModel viewModel)
    {
        var host = viewModel?.ContentHost;
        Composition? composition = host?.State.Composition;
        // The command cancels when there is no composition or when the composition has no driver
        // video.
        if (composition is null || FindDriverVideo(composition) is not { } driverVideo)
            return CommandResult.Cancelled;

        bool wasVisible = driverVideo.IsVisible;
        var command = new SetVisualVisibilityCommand(driverVideo.Id, !wasVisible);
        if (!viewModel.ViewModelContext.Composer.TryApply(composition, command, out Composition updated))
            return CommandResult.Cancelled;

        // The host is not null here, because a null host would have produced a null composition
        // and the method would already have returned.
        host.Attach(updated, AttachMode.PreserveClocks);
        viewModel.AddUndoAction(composition, updated, host,
            new UserAction(wasVisible ? "Hide Video" : "Show Video"));

        return CommandResult.Completed;
    }

    static Visual? FindDriverVideo(Composition composition)
    {
        // A composition with no MediaClockDriver has no driver video. Otherwise the result is the
        // first visual under the root whose Key equals the driver key, as FindFirstVisual returns
        // it.
        if (composition.MediaClockDriver is not { } driverKey)
            return null;

        return composition.Root.FindFirstVisual(v => v.Key == driverKey);
    }
}
