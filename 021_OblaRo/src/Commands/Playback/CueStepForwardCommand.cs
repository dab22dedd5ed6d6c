/*
 * Moves playback forward by the configured cue step. It pauses, seeks, and resumes only if it was
 * playing and the setting allows it. When the Obsidian feature is on, the shared CueStepObsidian
 * base method does the work. Otherwise, on a script canvas with a current scene, a step past the
 * end of the cue range advances through later scenes until one contains the script target. That
 * position is converted to a video position, which is held within the cue range before seeking.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that goes to the next cue.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(ICueStepForwardCommand))]
    public class CueStepForwardCommand : MediaPlaybackCommandBase, ICueStepForwardCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="CueStepForwardCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public CueStepForwardCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName = "Cue Step Forward";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override async Task<CommandResult> ExecuteOverride(
            ICanvasViewModel viewModel, 
            IExecutionStatus status)
        {
            if (viewModel is null)
                return CommandResult.Cancelled;

            if (Globals.HasFeature_Obsidian)
                return CueStepObsidian(viewModel, forward: true);

            if (!viewModel.IsMediaLoaded)
                return CommandResult.Cancelled;

            // Unlike the backward command, any current scene counts here, not only a
            // MediaAnimation.
            var scene = (viewModel.ActiveCanvas as ScriptCanvas)?.CurrentScene;
            var script = scene?.Canvas;
            var isScene = scene != null && script != null;
            var isDesignation = scene is DesignationAnimation;
            var videoTimeline = ((ITimelineSource)viewModel.Content).Timeline;
            var wasPlaying = videoTimeline.IsPlaying;
            var step = CommandContext.AppSettings.Audiovisuals.CueStep;
            var resume = wasPlaying && CommandContext.AppSettings.Audiovisuals.ResumePlaybackAfterCueStep;

            if (isDesignation)
            {
                step = CommandContext.AppSettings.Designations.CueStep;
                resume = wasPlaying && CommandContext.AppSettings.Designations.ResumePlaybackAfterCueStep;
            }

            // This is computed from the pre-pause position, so the step counts from where playback
            // was when the command ran.
            var newVideoPosition = videoTimeline.Position + step;
            
            await videoTimeline.Pause();

            #region HANDLE MULTIPLE SCENES

            if (isScene)
            {
                // If the cue position is outside of the active two-media animation
                // scene range, increment scene until a scene can be shown that
                // contains the cue position.
                if (videoTimeline.CueRange.End < newVideoPosition)
                {
                    var newScriptPosition = script.ScriptTimeline.Position + step;
                    // Scenes can be advanced only while the current index is below the last child
                    // of the script.
                    var incrementScene = (scene.Index < script.Script.ChildCount - 1);
                    var isFirstSceneChange = true;

                    // The test uses <= on End, so a target exactly at a scene's end moves on to
                    // the next scene. Example: scene range 0–10s, script at 8s, step 5s gives 13s,
                    // and 10 <= 13, so the next scene is shown.
                    while (incrementScene && script.CurrentSceneRange.End <= newScriptPosition)
                    {
                        var changes = await script.ShowNextScene(true);
                        // Only a repeated call with no changes cancels. That return leaves the
                        // timeline paused without a seek.
                        if (!changes.HasChanges && !isFirstSceneChange)
                            return CommandResult.Cancelled;

                        isFirstSceneChange = false;
                        incrementScene = (script.CurrentScene?.Index < script.Script.ChildCount - 1);
                    }

                    var newRelativeScriptPos = newScriptPosition - script.CurrentSceneRange.Begin;
                    // Continuing the example: if the next scene begins at 10s, the offset is 3s,
                    // added to CueRange.Begin as read after the scene change.
                    newVideoPosition = videoTimeline.CueRange.Begin + newRelativeScriptPos;
                }
            }

            #endregion

            // If the last scene is reached with the target still beyond it, this limit keeps the
            // seek inside the cue range.
            var constrainedPos = newVideoPosition.Constrain(videoTimeline.CueRange);
            await videoTimeline.Seek(constrainedPos, TimelineSeekOrigin.Begin);

            // Resume requires both that the timeline was playing before the pause and that the
            // resume setting is enabled.
            if (resume)
                await videoTimeline.Play();

            return CommandResult.Completed;
        }

        #endregion
    }
}
