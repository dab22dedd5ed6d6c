/*
 * Parameterless command interface with an empty body, extending only the base ICommand.
 */
namespace OblaRo.Commands.Presentation;

public interface IToggleToolbarCommand : ICommand
{
}
