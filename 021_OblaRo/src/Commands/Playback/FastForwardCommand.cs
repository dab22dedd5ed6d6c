/*
 * Moves playback up a ladder of configured fast-forward rates, one rung per execution. Past the
 * last rung it pauses, so repeated presses cycle. When the Obsidian feature is on, the shuttle
 * rate and ladder logic come from ObsidianPlayback. Otherwise the timeline's own speed is looked
 * up in the list and the next rate is applied by continuous seeking. The command is enabled only
 * while the position is before the end of the total range.
 */
using OblaRo.Commands.Playback;
using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Threading;
using OblaRo.ViewModels;
using System.Threading.Tasks;
using System;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that speeds up media playback.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IFastForwardCommand))]
    public class FastForwardCommand : MediaPlaybackCommandBase, IFastForwardCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FastForwardCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FastForwardCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Fast Forward";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));

            if (Globals.HasFeature_Obsidian)
                return ObsidianPlayback.CanSeekForward(viewModel);

            if (!viewModel.IsMediaLoaded)
                return false;

            var timeline = ((ITimelineSource)viewModel.Content).Timeline;

            return (timeline.Position < timeline.TotalRange.End);
        }

        // @override
        protected override async Task<CommandResult> ExecuteOverride(
            ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            Guard.IsNotNull(viewModel, nameof(viewModel));

            // The order of this list defines the ladder that successive presses climb.
            var rates = CommandContext.AppSettings.Audiovisuals.FastForwardRates;

            if (Globals.HasFeature_Obsidian)
            {
                if (!ObsidianPlayback.HasMedia(viewModel))
                    return CommandResult.Cancelled;

                var magnitude = ObsidianPlayback.GetShuttleRate(viewModel);
                // Only a shuttle rate above 1 counts as a current forward rung. Normal play, pause
                // and reverse all start the ladder from 0.
                var currentforward = (magnitude > 1f) ? magnitude : 0f;
                var nextmagnitude = ObsidianPlayback.NextRung(rates, currentforward);

                // A null next rung ends the cycle, and playback pauses instead of speeding up.
                if (nextmagnitude is float next)
                    ObsidianPlayback.Play(viewModel, next);
                else
                    ObsidianPlayback.Pause(viewModel);

                return CommandResult.Completed;
            }

            var timeline = ((ITimelineSource)viewModel.Content).Timeline;
            var currentspeed = timeline.Speed;
            // Example with rates [2, 4, 8]: speed 4 gives index 1, so the next rate is 8. If the
            // speed is not in the list and IndexOf gives -1, the next rate is the first entry.
            var currentindex = rates.IndexOf(currentspeed);

            // At the last rung the press pauses, so the next press starts the ladder again.
            if (currentindex == rates.Count - 1)
            {
                await timeline.Pause();
            }
            else
            {
                var nextspeed = rates[currentindex + 1];
                await timeline.ContinuouslySeek(nextspeed);
            }

            return CommandResult.Completed;
        }

        #endregion
    }
}
