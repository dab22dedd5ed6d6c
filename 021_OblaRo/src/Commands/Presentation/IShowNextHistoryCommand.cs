/*
 * Parameterless command interface that declares nothing beyond the base ICommand contract.
 */
namespace OblaRo.Commands.Presentation;

public interface IShowNextHistoryCommand : ICommand
{
}
