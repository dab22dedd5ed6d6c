
/*
 * Passes index 8 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset8Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset8Command))]
public class ColorPreset8Command(ICommandContext commandContext) : ColorPresetCommandBase(8, commandContext), IColorPreset8Command;
