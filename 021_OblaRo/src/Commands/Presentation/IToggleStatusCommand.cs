/*
 * Marker interface for a parameterless command, declaring no members beyond ICommand's own.
 */
namespace OblaRo.Commands.Presentation;

public interface IToggleStatusCommand : ICommand
{
}
