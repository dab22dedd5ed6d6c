/*
 * Command that selects the callout as the active presentation tool by setting
 * `PresentationTool.Callout` in the shared tool settings; it always completes.
 */
using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICalloutToolCommand))]
public class CalloutToolCommand : PresentationCommandBase, ICalloutToolCommand {

	public CalloutToolCommand(ICommandContext commandContext)
		:base(commandContext) {
		DisplayName = "Callout";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// Writing the setting is the whole effect; nothing is added to the undo history.
	/// </summary>
	protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status) {
		CommandContext.AppSettings.Presentation.ToolSettings.Tool = PresentationTool.Callout;
		return Task.FromResult(CommandResult.Completed);
	}
}
