/*
 * Marker interface for a parameterless command, adding no members to ICommand itself.
 */
namespace OblaRo.Commands.Presentation;

public interface IStartPresentingCommand : ICommand
{
}
