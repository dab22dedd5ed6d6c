/*
 * Marker command interface typed on the presentation view model, declaring no further members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2Media2Command : ICommand<IPresentationViewModel>
{
}
