/*
 * Command interface whose parameter is a ModelRenderMenuEntry; its body declares no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public interface IToggleModelRenderPassCommand : ICommand<ModelRenderMenuEntry>
{
}
