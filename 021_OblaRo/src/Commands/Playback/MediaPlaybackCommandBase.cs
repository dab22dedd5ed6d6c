using OblaRo.Collections;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a base class for a media playback command.
    /// </summary>
    public abstract class MediaPlaybackCommandBase : Command<ICanvasViewModel>
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaPlaybackCommandBase"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        protected MediaPlaybackCommandBase(ICommandContext commandContext) : base(commandContext)
        {
            Category = CommandCategory.Playback;
            InvalidatesWhen.PlaybackStateChanged = true;
            InvalidatesWhen.ActiveMediaChanged = true;
            InvalidatesWhen.PresentationModeChanged = true;
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override bool TryPrepareParameter(ref ICanvasViewModel viewModel)
        {
            // The base result is ignored; only the null check at the end decides.
            base.TryPrepareParameter(ref viewModel);

            if (viewModel == null)
            {
                if (Globals.HasFeature_Obsidian)
                {
                    // Prefer the presentation target when it has media; otherwise fall back
                    // to the last focused canvas with media.
                    viewModel = PlaybackHotkeyRouting.GetPresentationTarget(CommandContext);
                    // A presentation target with media wins at once and skips the focus fallback.
                    if (viewModel != null && ObsidianPlayback.HasMedia(viewModel))
                        return true;

                    // The return value is ignored. If no focused canvas has media, viewModel is
                    // left null and the method returns false.
                    CommandContext.NavigationService.TryGetLastFocused(
                        out viewModel,
                        a => ObsidianPlayback.HasMedia(a));
                }
                else
                {
                    // Without Obsidian, the fallback needs a canvas whose timeline playback state
                    // is initialized.
                    CommandContext.NavigationService.TryGetLastFocused(
                        out viewModel,
                        a => a != null && ((ITimelineSource)a.Content).Timeline.PlaybackState.IsInitialized);
                }
            }

            return (viewModel != null);
        }

        /// <summary>
        /// Performs a cue step against the Obsidian media clock, using the audiovisual or
        /// designation "cue step" setting (selected by <paramref name="viewModel"/>). Shared by
        /// <see cref="CueStepBackwardCommand"/> and <see cref="CueStepForwardCommand"/>'s
        /// Obsidian paths. Tries the presentation cue step first and falls back to seeking
        /// the view-model's own clock otherwise.
        /// </summary>
        /// <returns>
        /// <see cref="CommandResult.Completed"/> once handled; or
        /// <see cref="CommandResult.Cancelled"/> when there was no media to step.
        /// </returns>
        protected CommandResult CueStepObsidian(ICanvasViewModel viewModel, bool forward)
        {
            var clock = ObsidianPlayback.GetMediaClock(viewModel);
            if (clock == null)
                return CommandResult.Cancelled;

            // Deposition content selects the designation settings here. The non-Obsidian paths
            // test the scene type instead.
            var isDesignation = viewModel.HasDepositionContent;
            var step = isDesignation
                ? CommandContext.AppSettings.Designations.CueStep
                : CommandContext.AppSettings.Audiovisuals.CueStep;
            // The setting chooses whether a running clock resumes after the step.
            var resume = clock.IsRunning &&
                (isDesignation
                    ? CommandContext.AppSettings.Designations.ResumePlaybackAfterCueStep
                    : CommandContext.AppSettings.Audiovisuals.ResumePlaybackAfterCueStep);
            // Settings hold a positive step, so its sign is set here. Example: a 5s cue step
            // backward gives a delta of -5s.
            var delta = forward ? step : -step;

            var nav = CommandContext.NavigationService;

            // Prefer the presentation's cue step; fall back to the view-model's own clock
            // when the presentation does not handle it.
            if (nav.Presentation.TryCueStep(viewModel.ContentHost, delta, resume))
                return CommandResult.Completed;

            // A running clock that should not resume is paused before the seek. One that should
            // resume keeps running through the seek.
            if (clock.IsRunning && !resume)
                ObsidianPlayback.Pause(viewModel);
            // Not awaited; this path runs synchronously and reports Completed right after the
            // call.
            ObsidianPlayback.SeekRelative(viewModel, delta);
            return CommandResult.Completed;
        }

        #endregion
    }
}
