/*
 * Command type with no members of its own that takes an IRegisterMediaParameter.
 */
namespace OblaRo.Commands;

public interface IRegisterMediaCommand : ICommand<IRegisterMediaParameter>
{
}
