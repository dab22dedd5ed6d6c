/*
 * Command type with no members of its own whose parameter is a System.Type.
 */
namespace OblaRo.Commands;

public interface IShowViewTypeCommand : ICommand<Type>
{
}
