/*
 * Command that switches back to whichever drawing tool was used most recently, read from
 * `MostRecentDrawingTool`, instead of a fixed tool.
 */
using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IDrawingToolCommand))]
public class DrawingToolCommand : PresentationCommandBase, IDrawingToolCommand {

	public DrawingToolCommand(ICommandContext commandContext)
		:base(commandContext) {
		DisplayName = "Draw";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// Whatever value `MostRecentDrawingTool` holds becomes the active tool unchanged.
	/// </summary>
	protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status) {
		CommandContext.AppSettings.Presentation.ToolSettings.Tool = CommandContext.AppSettings.Presentation.ToolSettings.MostRecentDrawingTool;
		return Task.FromResult(CommandResult.Completed);
	}
}
