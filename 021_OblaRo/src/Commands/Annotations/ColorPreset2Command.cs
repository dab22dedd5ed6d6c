
/*
 * Passes index 2 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset2Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset2Command))]
public class ColorPreset2Command(ICommandContext commandContext) : ColorPresetCommandBase(2, commandContext), IColorPreset2Command;
