/*
 * Singleton command that supplies its rotate base with a counterclockwise target angle, one
 * configured nudge step below the current angle.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

#pragma warning disable CA1405
[ServiceRegistration(CreationPolicy.Singleton, typeof(INudgeLeftCommand))]
public class NudgeLeftCommand
    : MediaRotateCommandBase
    , INudgeLeftCommand
{
    public NudgeLeftCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Nudge Counterclockwise";
    }

    /// <summary>
    /// Subtracts NudgeDegrees from the clockwise angle, so 90 with a step of 5 gives 85; no
    /// wrapping happens here, so 0 gives -5.
    /// </summary>
    protected override float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel)
        => currentDegreesClockwise - CommandContext.AppSettings.Presentation.NudgeDegrees;
}
