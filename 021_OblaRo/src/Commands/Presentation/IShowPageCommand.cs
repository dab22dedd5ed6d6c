/*
 * Command interface whose parameter is an IHotkey; it declares no members of its own.
 */
namespace OblaRo.Commands.Presentation;

public interface IShowPageCommand : ICommand<IHotkey>
{
}
