
/*
 * Passes index 7 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset7Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset7Command))]
public class ColorPreset7Command(ICommandContext commandContext) : ColorPresetCommandBase(7, commandContext), IColorPreset7Command;
