/*
 * Parameterless command type that adds no members to ICommand.
 */
namespace OblaRo.Commands;

public interface ICreateHotkeyCardCommand : ICommand
{
}
