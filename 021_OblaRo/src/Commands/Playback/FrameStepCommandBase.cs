using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using System;
using System.Threading.Tasks;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a base class for a frame step command.
    /// </summary>
    public abstract class FrameStepCommandBase : Command<ICanvasViewModel>
    {
        #region [====== PROTECTED ABSTRACT ======]

        // @abstract
        protected abstract TimeSpan GetStep();

        #endregion

        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameStepCommandBase"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FrameStepCommandBase(ICommandContext commandContext) : base(commandContext)
        {
            Category = CommandCategory.Playback;
            Priority = 1;
            // The enabled state depends on playback and the focused target, so it is re-evaluated
            // when playback state or presentation mode changes.
            InvalidatesWhen.PlaybackStateChanged = true;
            InvalidatesWhen.PresentationModeChanged = true;
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @virtual
        protected override async Task<CommandResult> ExecuteOverride(
            ICanvasViewModel param, 
            IExecutionStatus status)
        {
            if (Globals.HasFeature_Obsidian)
            {
                var obsidianTarget = GetObsidianTarget(ref param);
                if (obsidianTarget == null)
                    return CommandResult.Cancelled;

                // The sign of GetStep sets the direction; this seek is not awaited.
                ObsidianPlayback.SeekRelative(obsidianTarget, GetStep());
                return CommandResult.Completed;
            }

            // A null timeline means nothing focused or no loaded media, and the step is cancelled.
            var timeline = GetTimeline(ref param);
            if (timeline == null)
                return CommandResult.Cancelled;

            var step = GetStep();
            // Seeks relative to the current position, so a negative step moves backward.
            await timeline.Seek(step, TimelineSeekOrigin.Current);

            return CommandResult.Completed;
        }

        /// <summary>
        /// Gets the target <see cref="ITimeline"/> that should be stepped
        /// forward or backward by one frame.
        /// </summary>
        /// <param name="viewModel">The supplied command parameter, which
        /// may be replaced with a more appropriate target view-model.</param>
        protected virtual ITimeline GetTimeline(ref ICanvasViewModel viewModel)
        {
            // Without a last focused canvas nothing resolves, even when a parameter was supplied.
            if (!CommandContext.NavigationService
                .TryGetLastFocused(out ICanvasViewModel lastFocused))
            {
                return null;
            }

            // A parameter that is itself the focused canvas is used as it is.
            if (lastFocused == viewModel)
            {
                return (viewModel.Content as ITimelineSource)?.Timeline;
            }
            else if (lastFocused is IDesignationEditorViewModel)
            {
                // A focused designation editor replaces the parameter only when its media is
                // loaded.
                if (lastFocused.IsMediaLoaded)
                {
                    viewModel = lastFocused;
                    return ((ITimelineSource)lastFocused.Content).Timeline;
                }
                else
                {
                    return null;
                }
            }
            else if (lastFocused is IViewerViewModel viewerViewModel)
            {
                // A focused viewer qualifies only with audiovisual or deposition content and
                // loaded media.
                if (viewerViewModel.HasAudiovisualOrDepositionContent &&
                    lastFocused.IsMediaLoaded)
                {
                    viewModel = viewerViewModel;
                    return ((ITimelineSource)lastFocused.Content).Timeline;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // Any other kind of focused canvas gives no timeline.
                return null;
            }
        }

        /// <summary>
        /// Resolves the view-model a transport should act on under Obsidian. When no
        /// parameter is supplied, the presentation target is used if it has media;
        /// otherwise the last focused designation editor or viewer with media is used.
        /// </summary>
        protected ICanvasViewModel GetObsidianTarget(ref ICanvasViewModel viewModel)
        {
            // As with GetTimeline, nothing resolves when no canvas has been focused.
            if (!CommandContext.NavigationService.TryGetLastFocused(out ICanvasViewModel lastFocused))
                return null;

            if (viewModel == null)
            {
                // The presentation target is written back through ref even without media, so the
                // checks below compare it, or null, with the last focused canvas.
                viewModel = PlaybackHotkeyRouting.GetPresentationTarget(CommandContext);
                if (viewModel != null && ObsidianPlayback.HasMedia(viewModel))
                    return viewModel;
            }

            // When the target is the focused canvas, it must have media itself; there is no
            // further fallback.
            if (lastFocused == viewModel)
                return ObsidianPlayback.HasMedia(viewModel) ? viewModel : null;

            // Otherwise a focused designation editor or viewer with media takes over the
            // parameter.
            if ((lastFocused is IDesignationEditorViewModel || lastFocused is IViewerViewModel) &&
                ObsidianPlayback.HasMedia(lastFocused))
            {
                viewModel = lastFocused;
                return lastFocused;
            }

            return null;
        }

        #endregion
    }
}
