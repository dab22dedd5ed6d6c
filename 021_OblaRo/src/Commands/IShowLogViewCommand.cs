/*
 * Command type with no members of its own whose parameter is typed only as object.
 */
namespace OblaRo.Commands;

public interface IShowLogViewCommand : ICommand<object>
{
}
