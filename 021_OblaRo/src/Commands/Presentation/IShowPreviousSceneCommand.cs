/*
 * Command interface over the presentation view model, with an empty body of its own.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousSceneCommand : ICommand<IPresentationViewModel>
{
}
