/*
 * Command interface typed on the presentation view model; it adds no members of its own.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL1MediaCommand : ICommand<IPresentationViewModel>
{
}
