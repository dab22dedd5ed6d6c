/*
 * Base for commands that copy one entry from the configured color preset list into the active tool
 * color. Each subclass fixes its slot index at construction.
 */
using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Drawing;
using OblaRo.Presentation;

public abstract class ColorPresetCommandBase : PresentationCommandBase {

	/// <summary>
	/// The index also forms the display name; for example, a preset index of 3 gives "Set Color
	/// #3".
	/// </summary>
	protected ColorPresetCommandBase(int presetIndex, ICommandContext commandContext)
		: base(commandContext) {
		Preset = presetIndex;
		DisplayName = "Set Color #" + Preset;
		Category = CommandCategory.Annotation;
	}

	public int Preset { get; }

	protected override Task<CommandResult> ExecuteOverride(ICaseContext? caseContext, IExecutionStatus status) {
		// `Preset` indexes `ColorPresets` directly, so it must fall inside that list's range.
		CommandContext.AppSettings.Presentation.ToolSettings.ActiveToolColor = CommandContext.AppSettings.Presentation.ColorPresets[Preset];
		return Task.FromResult(CommandResult.Completed);
	}
}
