/*
 * Singleton command that supplies its rotate base with a clockwise target angle, one configured
 * nudge step above the current angle.
 */
using OblaRo.Drawing;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

#pragma warning disable CA1405
[ServiceRegistration(CreationPolicy.Singleton, typeof(INudgeRightCommand))]
public class NudgeRightCommand
    : MediaRotateCommandBase
    , INudgeRightCommand
{
    public NudgeRightCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Nudge Clockwise";
    }

    /// <summary>
    /// Adds NudgeDegrees to the clockwise angle, so 355 with a step of 10 gives 365, as nothing
    /// here wraps the result into 0 to 360.
    /// </summary>
    protected override float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel)
        => currentDegreesClockwise + CommandContext.AppSettings.Presentation.NudgeDegrees;
}
