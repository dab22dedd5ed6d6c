
/*
 * Passes index 9 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset9Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset9Command))]
public class ColorPreset9Command(ICommandContext commandContext) : ColorPresetCommandBase(9, commandContext), IColorPreset9Command;
