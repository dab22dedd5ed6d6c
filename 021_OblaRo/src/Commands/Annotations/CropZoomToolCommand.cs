/*
 * Command that switches the active presentation tool to `PresentationTool.CropZoom`; unlike the
 * other tool commands here, it sets no category.
 */
using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICropZoomToolCommand))]
public class CropZoomToolCommand : PresentationCommandBase, ICropZoomToolCommand {

	public CropZoomToolCommand(ICommandContext commandContext)
		:base(commandContext) {
		DisplayName = "Crop Zoom";
	}

	/// <summary>
	/// Only the tool setting changes; no undo entry is recorded.
	/// </summary>
	protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status) {
		CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.CropZoom;
		return Task.FromResult(CommandResult.Completed);
	}
}
