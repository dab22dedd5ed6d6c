/*
 * Moves reverse playback up a ladder of configured rates, one rung per execution, and pauses after
 * the last rung. Rates are stored as positive magnitudes and negated when applied. When the
 * Obsidian feature is on, ObsidianPlayback supplies the current shuttle rate and next rung, and
 * the reverse seek interval setting is applied. Otherwise the timeline's speed is turned into a
 * reverse magnitude, looked up in the list, and the next rate is applied by continuous seeking
 * backward. The command is enabled only while the position is after the start of the total range.
 */
using OblaRo.Collections;
using OblaRo.Commands.Playback;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that speeds up media playback in reverse.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IFastReverseCommand))]
    public class FastReverseCommand : MediaPlaybackCommandBase, IFastReverseCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FastReverseCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FastReverseCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Fast Reverse";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));

            if (Globals.HasFeature_Obsidian)
                return ObsidianPlayback.CanSeekBackward(viewModel);

            if (!viewModel.IsMediaLoaded)
                return false;
            
            var timeline = ((ITimelineSource)viewModel.Content).Timeline;
            
            return (timeline.Position > timeline.TotalRange.Begin);
        }
        
        // @override
        protected override async Task<CommandResult> ExecuteOverride(
            ICanvasViewModel viewModel, 
            IExecutionStatus status)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));

            var rates = CommandContext.AppSettings.Audiovisuals.FastReverseRates;

            if (Globals.HasFeature_Obsidian)
            {
                if (!ObsidianPlayback.HasMedia(viewModel))
                    return CommandResult.Cancelled;

                var magnitude = ObsidianPlayback.GetShuttleRate(viewModel);
                // A negative shuttle rate becomes its positive magnitude. Any forward rate or
                // pause counts as 0, so the ladder restarts from its first rung.
                var currentreverse = (magnitude < 0f) ? -magnitude : 0f;
                var nextmagnitude = ObsidianPlayback.NextRung(rates, currentreverse);

                // The rung is negated and passed with the reverse seek interval setting, which
                // starts shuttling backward.
                if (nextmagnitude is float next)
                    ObsidianPlayback.SetShuttleRate(
                        viewModel,
                        -next,
                        CommandContext.AppSettings.Audiovisuals.ContinuousSeekReverseInterval);
                else
                    ObsidianPlayback.Pause(viewModel);

                return CommandResult.Completed;
            }

            var timeline = ((ITimelineSource)viewModel.Content).Timeline;
            var currentspeed = timeline.Speed;

            // Speed is mapped to the same positive magnitudes the list holds. Forward play or
            // pause becomes 0, which then selects a starting position on the ladder.
            if (currentspeed < 0f)
                currentspeed = -currentspeed;
            else
                currentspeed = 0f;

            // Example with rates [2, 4, 8]: speed -4 becomes 4, giving index 1, then
            // ContinuouslySeek(-8). If the magnitude is not in the list and IndexOf gives -1, the
            // first rate is used.
            var currentindex = rates.IndexOf(currentspeed);

            // At the last rung the press pauses instead, so repeated presses cycle.
            if (currentindex == rates.Count - 1)
            {
                await timeline.Pause();
            }
            else
            {
                var nextspeed = rates[currentindex + 1];
                await timeline.ContinuouslySeek(-nextspeed);
            }

            return CommandResult.Completed;
        }

        #endregion
    }
}
