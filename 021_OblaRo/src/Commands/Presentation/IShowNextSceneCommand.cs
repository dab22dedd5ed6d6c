/*
 * Command interface taking the presentation view model; the body adds no members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextSceneCommand : ICommand<IPresentationViewModel>
{
}
