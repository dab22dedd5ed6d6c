/*
 * Command that makes the arrow the active presentation tool by writing `PresentationTool.Arrow`
 * into the shared tool settings; it always completes.
 */
using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IArrowToolCommand))]
public class ArrowToolCommand : PresentationCommandBase, IArrowToolCommand {

	public ArrowToolCommand(ICommandContext commandContext)
		:base(commandContext) {
		DisplayName = "Arrow";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// Only the app settings change here, so no undo entry is recorded.
	/// </summary>
	protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status) {
		CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Arrow;
		return Task.FromResult(CommandResult.Completed);
	}
}
