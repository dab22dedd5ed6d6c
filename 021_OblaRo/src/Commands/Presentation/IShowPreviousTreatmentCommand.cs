/*
 * Marker command interface taking the presentation view model; it declares no extra members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousTreatmentCommand : ICommand<IPresentationViewModel>
{
}
