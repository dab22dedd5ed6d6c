/*
 * Steps the target timeline backward by the small step setting; the seeking itself is done in
 * FrameStepCommandBase. Enablement resolves the target with the same helpers that execution uses,
 * and those may replace the parameter with the last focused designation editor or viewer. The
 * command is disabled while a designation editor is playing its preview.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using System;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that steps the playback backward by the small step interval.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IFrameStepBackwardCommand))]
    public class FrameStepBackwardCommand : FrameStepCommandBase, IFrameStepBackwardCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameStepBackwardCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FrameStepBackwardCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName =
                "Step Backward by One Frame";
            DisplayNameMultiLine =
                "Step Backward" + Str.Nl +
                "by One Frame";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        /// <inheritdoc />
        protected override bool CanExecuteOverride(ICanvasViewModel param)
        {
            // The preview check below reads param after target resolution, so it applies to the
            // view-model that was substituted.
            if (Globals.HasFeature_Obsidian)
            {
                // A null result means no canvas with media could be resolved, which disables the
                // command.
                var obsidianTarget = GetObsidianTarget(ref param);

                return obsidianTarget != null &&
                       ObsidianPlayback.CanSeekBackward(obsidianTarget) &&
                       (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
            }

            // A null timeline makes the comparison false, so the command is disabled rather than
            // failing.
            return GetTimeline(ref param)?.CanSeekBackward == true &&
                   (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
        }

        // @override
        protected override TimeSpan GetStep()
        {
            // The base seeks relative to the current position, so negating the setting moves
            // backward. For example, a 40ms setting becomes a -40ms seek.
            return -CommandContext.AppSettings.Audiovisuals.StepSmall;
        }

        #endregion
    }
}
