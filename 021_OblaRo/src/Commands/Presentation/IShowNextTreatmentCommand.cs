/*
 * Marker interface for a presentation view model command, with no added members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextTreatmentCommand : ICommand<IPresentationViewModel>
{
}
