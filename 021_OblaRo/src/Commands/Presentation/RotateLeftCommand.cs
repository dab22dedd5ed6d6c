/*
 * Rotates media a quarter turn counterclockwise by handing MediaRotateCommandBase a clockwise
 * angle 90 degrees lower.
 */
using OblaRo.Drawing;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IRotateLeftCommand))]
	public class RotateLeftCommand : MediaRotateCommandBase, IRotateLeftCommand
	{
		public RotateLeftCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Rotate Counterclockwise";
		}

		protected override float GetRotation(float currentDegreesClockwise, MediaDrawing media, IPresentationViewModel viewModel)
		{
			// The angle is not wrapped: 0 gives -90, and -270 gives -360.
			return currentDegreesClockwise - 90f;
		}
	}
}
