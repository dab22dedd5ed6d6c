
/*
 * Passes index 4 and the command context to ColorPresetCommandBase, registered as a singleton
 * under IColorPreset4Command.
 */
namespace OblaRo.Commands.Annotations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IColorPreset4Command))]
public class ColorPreset4Command(ICommandContext commandContext) : ColorPresetCommandBase(4, commandContext), IColorPreset4Command;
