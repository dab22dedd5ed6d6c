/*
 * Marker interface for a command taking the presentation view model as its parameter.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL2Media2Command : ICommand<IPresentationViewModel>
{
}
