/*
 * Marker command interface with the presentation view model as its typed parameter.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL2MediaInAllPanesCommand : ICommand<IPresentationViewModel>
{
}
