/*
 * Command type with no members of its own that takes an IRotatePagesCommandParameter.
 */
namespace OblaRo.Commands;

public interface IRotatePagesCommand : ICommand<IRotatePagesCommandParameter>
{
}
