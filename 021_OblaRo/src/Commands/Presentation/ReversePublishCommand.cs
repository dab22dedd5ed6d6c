/*
 * Shows the active presentation canvas in the viewer, and is available only while presenting off
 * air. With the Obsidian feature, the work goes to TryReversePublish, and its result maps to
 * Completed or Cancelled. Otherwise the active canvas is cloned and the first clone is shown in
 * the viewer. If that clone is a ScriptCanvas, its auto-starts are turned off first. The change is
 * then registered as an undo action on the viewer.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Services;
using OblaRo.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IReversePublishCommand))]
	public class ReversePublishCommand : Command, IReversePublishCommand
	{
		public ReversePublishCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Reverse Publish";
			Category = CommandCategory.Presentation;
			InvalidatesWhen.PresentationModeChanged = true;
		}

		protected override bool CanExecuteOverride()
		{
			if (!CommandContext.NavigationService.Presentation.IsPresentingOffAir) return false;

			return true;
		}

		protected async override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
		{
			if (Globals.HasFeature_Obsidian)
			{
				return await CommandContext.NavigationService.Presentation.TryReversePublish()
					? CommandResult.Completed
					: CommandResult.Cancelled;
			}

			Canvas? reversePublishCanvas = CommandContext.NavigationService.Presentation.PresentationContent.ActiveCanvas;
			if (reversePublishCanvas is null) return CommandResult.Cancelled;

			//Ensure that traversers and audiovisual queues don't cross thread boundaries, so this needs to be a clone of the active canvas
			ReferenceHoldingList<Canvas> presClones = await reversePublishCanvas.CloneWithReference();
			try
			{
				// Only the first clone is displayed; a clone that is not a ScriptCanvas is shown
				// with its auto-start settings untouched.
				Canvas presClone = presClones.First();
				if (presClone is ScriptCanvas scriptClone)
				{
					// Turning these off keeps the viewer copy from starting wait timers,
					// audiovisuals or designations by itself.
					scriptClone.AutoStartWaitTimers = false;
					scriptClone.AutoStartAudiovisuals = false;
					scriptClone.AutoStartDesignations = false;
				}

				CanvasChange change = await CommandContext.NavigationService.Presentation.ViewerContent.ShowCanvas(presClone);
				// The undo action is recorded on the viewer rather than on the presentation, with
				// this command as the action.
				CommandContext.NavigationService.Presentation.Viewer.AddUndoAction(change, this);
			}
			finally
			{
				// Clearing in finally empties the holding list even when ShowCanvas throws.
				presClones.Clear();
			}
			return CommandResult.Completed;
		}
	}
}
