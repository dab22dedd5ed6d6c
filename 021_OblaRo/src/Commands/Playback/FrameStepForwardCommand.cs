/*
 * Steps the target timeline forward by the small step setting; the seeking itself is done in
 * FrameStepCommandBase. Enablement resolves the target with the same helpers that execution uses,
 * and those may replace the parameter with the last focused designation editor or viewer. The
 * command is disabled while a designation editor is playing its preview.
 */
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using System;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that steps the playback forward by the small step interval.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IFrameStepForwardCommand))]
    public class FrameStepForwardCommand : FrameStepCommandBase, IFrameStepForwardCommand
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameStepForwardCommand"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FrameStepForwardCommand(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName =
                "Step Forward by One Frame";
            DisplayNameMultiLine =
                "Step Forward" + Str.Nl +
                "by One Frame";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        /// <inheritdoc />
        protected override bool CanExecuteOverride(ICanvasViewModel param)
        {
            // Under Obsidian the target comes from GetObsidianTarget, which may pick the
            // presentation target when no parameter is given.
            if (Globals.HasFeature_Obsidian)
            {
                var obsidianTarget = GetObsidianTarget(ref param);

                // All three conditions must hold. A null target, a clock that cannot seek forward,
                // or a preview in progress each disables the command.
                return obsidianTarget != null &&
                       ObsidianPlayback.CanSeekForward(obsidianTarget) &&
                       (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
            }

            // A null timeline gives false through the null-conditional check. The preview test
            // runs against param after GetTimeline may have replaced it.
            return GetTimeline(ref param)?.CanSeekForward == true &&
                   (param as IDesignationEditorViewModel)?.IsPlayingPreview != true;
        }

        // @override
        protected override TimeSpan GetStep()
        {
            // A positive step makes the base class seek forward from the current position. For
            // example, a 40ms setting advances playback by 40ms.
            return CommandContext.AppSettings.Audiovisuals.StepSmall;
        }

        #endregion
    }
}
