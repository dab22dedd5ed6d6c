/*
 * Seeks a canvas's media back to its beginning. With the Obsidian feature on, it reads the
 * transport clock through ObsidianPlayback and posts a seek to zero. Otherwise it uses the active
 * canvas's timeline and seeks relative to the cue start, pausing a backward seek first.
 */
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Interaction;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISeekToBeginCommand))]
public class SeekToBeginCommand : MediaPlaybackCommandBase, ISeekToBeginCommand
{
    #region Constructor

    public SeekToBeginCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Go to Beginning";
    }

    #endregion

    #region Methods

    protected override bool CanExecuteOverride(ICanvasViewModel? viewModel)
    {
        if (Globals.HasFeature_Obsidian)
        {
            // GetMediaClock accepts a null viewmodel and yields null, which disables the command.
            // It stays enabled while the clock runs. When stopped with a range begin of 5s, it is
            // enabled at 7s and disabled at 5s; with no range the bound is zero.
            if (ObsidianPlayback.GetMediaClock(viewModel!) is not { } clock)
                return false;

            return clock.IsRunning
                   || clock.Position > (clock.PlaybackRange?.Begin ?? TimeSpan.Zero);
        }

        if (viewModel?.IsMediaLoaded != true)
        {
            return false;
        }

        var timeline = viewModel.Content.Timeline;
        if (!timeline.IsPlaying)
        {
            // Disable ("dim") the button if the cue media is currently scrubbed at the beginning
            return timeline.Position > timeline.CueRange.Begin;
        }

        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel? viewModel, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (viewModel is null || !ObsidianPlayback.HasMedia(viewModel))
                return CommandResult.Cancelled;
            // Prev during playback seeks to start regardless; explicit pause belongs to pause.
            ObsidianPlayback.Seek(viewModel, TimeSpan.Zero);
            return CommandResult.Completed;
        }

        if (viewModel?.IsMediaLoaded != true)
        {
            return CommandResult.Cancelled;
        }

        var timeline = viewModel.ActiveCanvas?.Children.Timeline;
        if (timeline is null)
        {
            return CommandResult.Cancelled;
        }

        // Only a backward seek is paused first. Every other state goes straight to the seek.
        if (timeline.IsSeekingBackward)
        {
            // stop a backward seek before going to the beginning
            await timeline.Pause();
        }

        // Zero is taken as an offset from the cue begin origin rather than from absolute media
        // time.
        await timeline.Seek(TimeSpan.Zero, TimelineSeekOrigin.CueBegin);

        return CommandResult.Completed;
    }

    #endregion
}
