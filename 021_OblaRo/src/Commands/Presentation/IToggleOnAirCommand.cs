/*
 * Parameterless command interface that adds nothing to the base ICommand contract at all.
 */
namespace OblaRo.Commands.Presentation;

public interface IToggleOnAirCommand : ICommand
{
}
