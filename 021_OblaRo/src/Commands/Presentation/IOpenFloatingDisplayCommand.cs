/*
 * Parameterless command type that adds no members to ICommand.
 */
namespace OblaRo.Commands.Presentation;

public interface IOpenFloatingDisplayCommand : ICommand
{
}
