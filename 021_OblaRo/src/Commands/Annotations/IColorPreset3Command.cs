/*
 * Joins ICommand with IColorPresetCommandBase and adds no members of its own.
 */
namespace OblaRo.Commands.Annotations;

public interface IColorPreset3Command : ICommand, IColorPresetCommandBase
{
}
