using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.Threading;
using System;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Playback
{
    /// <summary>
    /// Represents a command that steps the playback forward by the small step interval.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, typeof(IFrameStepForward2Command))]
    public class FrameStepForward2Command : FrameStepCommandBase, IFrameStepForward2Command
    {
        #region [====== CONSTRUCTORS ======]

        /// <summary>
        /// Initializes a new instance of the <see cref="FrameStepForward2Command"/> class.
        /// </summary>
        /// <param name="commandContext">
        /// The <see cref="ICommandContext"/> instance.
        /// </param>
        public FrameStepForward2Command(ICommandContext commandContext) : base(commandContext)
        {
            DisplayName =
                "Step Forward by One Frame (Alternate)";
            DisplayNameMultiLine =
                "Step Forward" + Str.Nl +
                "by One Frame (Alternate)";
        }

        #endregion

        #region [====== PROTECTED OVERRIDES ======]

        // @override
        protected override bool TryPrepareParameter(ref ICanvasViewModel parameter)
        {
            // With no parameter, the hotkey-focused presentation display becomes the target before
            // the base resolution runs. This is the only difference from the non-alternate forward
            // step.
            if (parameter == null)
            {
                if (CommandContext.NavigationService.HotkeyFocusedViewModel is IPresentationDisplayViewModel displayViewModel)
                {
                    parameter = displayViewModel;
                }
            }

            return base.TryPrepareParameter(ref parameter);
        }

        // @override
        protected override TimeSpan GetStep()
        {
            // A positive small step moves the relative seek forward. This class keeps the base
            // CanExecute.
            return CommandContext.AppSettings.Audiovisuals.StepSmall;
        }

        #endregion
    }
}
