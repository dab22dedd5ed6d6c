/*
 * Marker command interface whose parameter is the presentation view model, with no added members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowLastL2MediaCommand : ICommand<IPresentationViewModel>
{
}
