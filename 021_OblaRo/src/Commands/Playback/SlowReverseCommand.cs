/*
 * Moves reverse slow-motion playback one rung through AppSettings.Audiovisuals.SlowReverseRates on
 * each execution, and pauses after the last rung. The list holds positive magnitudes that are
 * negated when applied. With Globals.HasFeature_Obsidian set, ObsidianPlayback does the lookup and
 * applies the negative rate using ContinuousSeekReverseInterval.
 */
using OblaRo.Graphics.Composition;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Playback;


[ServiceRegistration(CreationPolicy.Singleton, typeof(ISlowReverseCommand))]
public class SlowReverseCommand : MediaPlaybackCommandBase, ISlowReverseCommand
{
    public SlowReverseCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Slow Reverse";
    }
    
    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel);
        if (Globals.HasFeature_Obsidian)
        {
            return ObsidianPlayback.CanSeekBackward(viewModel);
        }
        if (!viewModel.IsMediaLoaded) return false;
        var timeline = viewModel.Content.Timeline;
        return timeline.Position > timeline.TotalRange.Begin;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel);
        var rates = CommandContext.AppSettings.Audiovisuals.SlowReverseRates;

        if (Globals.HasFeature_Obsidian)
        {
            if (!ObsidianPlayback.HasMedia(viewModel)) return CommandResult.Cancelled;

            var currentRate = ObsidianPlayback.GetShuttleRate(viewModel);
            // Only a reverse rate with magnitude below 1 counts as the current rung, stored as its
            // positive magnitude; any other rate starts from 0.
            var currentGear = currentRate < 0f && -currentRate < 1f ? -currentRate : 0f;
            float? next = ObsidianPlayback.NextRung(rates, currentGear);
            if (next.HasValue)
            {
                ObsidianPlayback.SetShuttleRate(viewModel, -next.Value, CommandContext.AppSettings.Audiovisuals.ContinuousSeekReverseInterval);
            }
            else
            {
                ObsidianPlayback.Pause(viewModel);
            }

            return CommandResult.Completed;
        }

        var timeline = viewModel.Content.Timeline;
        float speed = timeline.Speed;
        // A reverse speed is turned into its magnitude, and forward play or pause becomes 0.
        // IndexOf finds 0 only if the list holds it, so otherwise it returns -1 and the first rate
        // is chosen.
        if (speed < 0)
        {
            speed = -speed;
        }
        else
        {
            speed = 0;
        }
        int rateIdx = rates.IndexOf(speed);
        // With rates [0.25, 0.5]: speed -0.25 gives index 0, so the timeline seeks at -0.5; at
        // -0.5 playback pauses. An empty list also pauses, since -1 == Count - 1.
        if (rateIdx == rates.Count - 1)
        {
            await timeline.Pause();
        }
        else
        {
            var nextRate = rates[rateIdx + 1];
            await timeline.ContinuouslySeek(-nextRate);
        }
        return CommandResult.Completed;
    }
}
