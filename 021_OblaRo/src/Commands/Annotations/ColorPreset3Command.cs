
/*
 * Passes index 3 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset3Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset3Command))]
public class ColorPreset3Command(ICommandContext commandContext) : ColorPresetCommandBase(3, commandContext), IColorPreset3Command;
