
/*
 * Passes index 1 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset1Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset1Command))]
public class ColorPreset1Command(ICommandContext commandContext) : ColorPresetCommandBase(1, commandContext), IColorPreset1Command;
