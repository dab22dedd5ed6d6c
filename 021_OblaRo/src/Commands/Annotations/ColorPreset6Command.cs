
/*
 * Passes index 6 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset6Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset6Command))]
public class ColorPreset6Command(ICommandContext commandContext) : ColorPresetCommandBase(6, commandContext), IColorPreset6Command;
