
/*
 * Passes index 0 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset0Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset0Command))]
public class ColorPreset0Command(ICommandContext commandContext) : ColorPresetCommandBase(0, commandContext), IColorPreset0Command;
