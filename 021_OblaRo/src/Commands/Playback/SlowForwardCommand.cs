/*
 * Moves forward slow-motion playback one rung through AppSettings.Audiovisuals.SlowForwardRates on
 * each execution, and pauses after the last rung. A current rate that is not in the list restarts
 * at the first entry. With Globals.HasFeature_Obsidian set, ObsidianPlayback does the rate lookup
 * and the playback.
 */
using OblaRo.Graphics.Composition;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Playback;


[ServiceRegistration(CreationPolicy.Singleton, typeof(ISlowForwardCommand))]
public class SlowForwardCommand : MediaPlaybackCommandBase, ISlowForwardCommand
{
    public SlowForwardCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Slow Forward";
    }
    
    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel);
        if (Globals.HasFeature_Obsidian)
        {
            return ObsidianPlayback.CanSeekForward(viewModel);
        }
        if (!viewModel.IsMediaLoaded) return false;
        var timeline = viewModel.Content.Timeline;
        return timeline.Position < timeline.TotalRange.End;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel);
        var rates = CommandContext.AppSettings.Audiovisuals.SlowForwardRates;

        if (Globals.HasFeature_Obsidian)
        {
            if (!ObsidianPlayback.HasMedia(viewModel)) return CommandResult.Cancelled;

            var currentRate = ObsidianPlayback.GetShuttleRate(viewModel);
            // Only a forward rate strictly between 0 and 1 counts as the current slow rung. Normal
            // play, reverse and pause are all treated as 0 before NextRung is asked for the next
            // rate; if it returns none, playback pauses.
            var currentGear = currentRate > 0f && currentRate < 1f ? currentRate : 0f;
            float? next = ObsidianPlayback.NextRung(rates, currentGear);
            if (next.HasValue)
            {
                ObsidianPlayback.Play(viewModel, next);
            }
            else
            {
                ObsidianPlayback.Pause(viewModel);
            }

            return CommandResult.Completed;
        }

        var timeline = viewModel.Content.Timeline;
        float speed = timeline.Speed;
        // With rates [0.25, 0.5]: speed 1 gives index -1, so 0.25 is chosen; 0.25 moves to 0.5;
        // 0.5 is the last entry, so playback pauses. An empty list gives -1 == Count - 1 and also
        // pauses.
        int rateIdx = rates.IndexOf(speed);
        if (rateIdx == rates.Count - 1)
        {
            await timeline.Pause();
        }
        else
        {
            var nextRate = rates[rateIdx + 1];
            await timeline.ContinuouslySeek(nextRate);
        }

        return CommandResult.Completed;
    }
}
