/*
 * Marker interface for a command whose parameter is the presentation view model.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2MediaInAllPanesCommand : ICommand<IPresentationViewModel>
{
}
