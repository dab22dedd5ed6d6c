/*
 * Parameterless command type that adds no members to ICommand.
 */
namespace OblaRo.Commands.Annotations;

public interface IFilledEllipseToolCommand : ICommand
{
}
