/*
 * Parameterless command interface adding nothing to the base ICommand contract it extends.
 */
namespace OblaRo.Commands.Presentation;

public interface IShowPreviousHistoryCommand : ICommand
{
}
