/*
 * Command interface whose parameter is IStopPresentingCommandParameter; it adds no members of its
 * own.
 */
namespace OblaRo.Commands.Presentation;

public interface IStopPresentingCommand : ICommand<IStopPresentingCommandParameter>
{
}
