/*
 * Rotates media a quarter turn clockwise by handing MediaRotateCommandBase a clockwise angle 90
 * degrees higher.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRotateRightCommand))]
	public class RotateRightCommand : MediaRotateCommandBase, IRotateRightCommand
	{
		public RotateRightCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Rotate Clockwise";
		}

		protected override float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel)
		{
			// The angle is not wrapped: 270 gives 360, and 360 gives 450.
			return currentDegreesClockwise + 90f;
		}
	}
}
