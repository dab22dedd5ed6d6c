
/*
 * Passes index 5 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset5Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset5Command))]
public class ColorPreset5Command(ICommandContext commandContext) : ColorPresetCommandBase(5, commandContext), IColorPreset5Command;
