/*
 * Moves media playback to the end of its range, taking one of two playback paths depending on
 * Globals.HasFeature_Obsidian. With the flag set, ObsidianPlayback supplies the media clock and
 * performs the seek. Without it, the canvas timeline seeks to the end of its cue range.
 * CanExecuteOverride and ExecuteOverride branch on the same flag.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Playback;


[ServiceRegistration(CreationPolicy.Singleton, typeof(ISeekToEndCommand))]
public class SeekToEndCommand : MediaPlaybackCommandBase, ISeekToEndCommand
{
    public SeekToEndCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Go to End";
    }
    
    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        if (Globals.HasFeature_Obsidian)
        {
            var mediaClock = ObsidianPlayback.GetMediaClock(viewModel);
            // A running clock keeps the command enabled even when CanSeekForward is false; a
            // missing clock disables it.
            return mediaClock != null && (mediaClock.IsRunning || ObsidianPlayback.CanSeekForward(viewModel));
        }
        if (viewModel is not { IsMediaLoaded: true }) return false;
        var timeline = viewModel.Content.Timeline;
        return timeline.IsPlaying || timeline.Position < timeline.CueRange.End;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        if (Globals.HasFeature_Obsidian)
        {
            if (viewModel != null)
            {
                var mediaClock = ObsidianPlayback.GetMediaClock(viewModel);
                if (mediaClock != null)
                {
                    // The end of a set playback range takes priority over the full duration. If
                    // the clock has neither, the command returns Cancelled.
                    var endTime = mediaClock.PlaybackRange?.End ?? mediaClock.Duration;
                    if (endTime.HasValue)
                    {
                        ObsidianPlayback.Seek(viewModel, endTime.Value);
                        return CommandResult.Completed;
                    }
                }
            }
            return CommandResult.Cancelled;
        }
        if (viewModel is not { IsMediaLoaded: true }) return CommandResult.Cancelled;
        var timeline = viewModel.ActiveCanvas?.Children.Timeline;
        if (timeline == null) return CommandResult.Cancelled;
        // A zero offset from the CueEnd origin lands exactly on the cue range end, which is the
        // same bound the non-Obsidian CanExecuteOverride compares Position against.
        await timeline.Seek(TimeSpan.Zero, TimelineSeekOrigin.CueEnd);
        return CommandResult.Completed;
    }
}
