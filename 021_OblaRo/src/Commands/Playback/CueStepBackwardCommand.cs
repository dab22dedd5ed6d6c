/*
 * Moves playback back by the configured cue step. It pauses the timeline, seeks, and resumes only
 * if it was playing and the setting allows it. When the Obsidian feature is on, the work goes to
 * the shared CueStepObsidian path in the base class. Otherwise, on a script canvas that is showing
 * a media animation scene, a step that lands before the current cue range walks back through
 * earlier scenes. The script position is then mapped into the video timeline, and the result is
 * held within the cue range before seeking.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using System;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that goes to the previous cue.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(ICueStepBackwardCommand))]
    public class CueStepBackwardCommand : MediaPlaybackCommandBase, ICueStepBackwardCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="CueStepBackwardCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public CueStepBackwardCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Cue Step Backward";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override async Task<CommandResult> ExecuteOverride(
            ICanvasViewModel viewModel,
            IExecutionStatus status)
        {
            // A missing parameter cancels instead of throwing, so a hotkey with no target does
            // nothing.
            if (viewModel is null)
                return CommandResult.Cancelled;

            if (Globals.HasFeature_Obsidian)
                return CueStepObsidian(viewModel, forward: false);

            if (!viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // The cast chain yields null if the active canvas is not a ScriptCanvas or its scene
            // is not a MediaAnimation. That leaves isScene false, so only the plain timeline step
            // runs.
            var scene = (viewModel.ActiveCanvas as ScriptCanvas)?.CurrentScene as MediaAnimation;
            var script = scene?.Canvas;
            var isScene = scene != null && script != null;
            var isDesignation = scene is DesignationAnimation;
            var videoTimeline = ((ITimelineSource)viewModel.Content).Timeline;
            var videoPosition = videoTimeline.Position;
            var wasPlaying = videoTimeline.IsPlaying;
            var step = CommandContext.AppSettings.Audiovisuals.CueStep;
            var resume = wasPlaying && CommandContext.AppSettings.Audiovisuals.ResumePlaybackAfterCueStep;

            // Designation scenes swap in the designation step and resume settings. Resume still
            // requires the timeline to have been playing before the pause.
            if (isDesignation)
            {
                step = CommandContext.AppSettings.Designations.CueStep;
                resume = wasPlaying && CommandContext.AppSettings.Designations.ResumePlaybackAfterCueStep;
            }

            // The target is measured from the position read before Pause, so the step counts from
            // where playback stood when the command ran.
            var newVideoPosition = videoTimeline.Position - step;

            // Pausing before any scene change or seek keeps the timeline from advancing while it
            // is being repositioned.
            await videoTimeline.Pause();

            #region HANDLE MULTIPLE SCENES

            if (isScene)
            {
                // If the cue position is outside of the active two-media animation
                // scene range, decrement scene until a scene can be shown that
                // contains the cue position.
                if (newVideoPosition < videoTimeline.CueRange.Begin)
                {
                    // The script timeline spans all scenes. Stepping it by the same amount lets
                    // the loop find which earlier scene holds the target.
                    var newScriptPosition = script.ScriptTimeline.Position - step;
                    var decrementScene = (scene.Index > 0);
                    var isFirstSceneChange = true;

                    while (decrementScene && newScriptPosition < script.CurrentSceneRange.Begin)
                    {
                        // A first call that reports no changes is tolerated. A later call with no
                        // changes returns Cancelled, with the timeline left paused and no seek.
                        var changes = await script.ShowPreviousScene(true);
                        if (!changes.HasChanges && !isFirstSceneChange)
                            return CommandResult.Cancelled;

                        isFirstSceneChange = false;
                        // A null current scene makes the comparison false, which ends the loop.
                        decrementScene = (script.CurrentScene?.Index > 0);
                    }

                    var newRelativeScriptPosition = newScriptPosition - script.CurrentSceneRange.Begin;
                    // Example: script at 12s, step 5s, so the target is 7s. If the scene now shown
                    // begins at 5s, the offset is 2s, and it is added to CueRange.Begin as read at
                    // this point.
                    newVideoPosition = videoTimeline.CueRange.Begin + newRelativeScriptPosition;
                }
            }

            #endregion

            // If the first scene is reached with the target still before its begin, the offset is
            // negative. This limit then keeps the seek inside the cue range.
            var constrainedPos = newVideoPosition.Constrain(videoTimeline.CueRange);
            await videoTimeline.Seek(constrainedPos, TimelineSeekOrigin.Begin);

            if (resume)
                await videoTimeline.Play();

            return CommandResult.Completed;
        }

        #endregion
    }
}
