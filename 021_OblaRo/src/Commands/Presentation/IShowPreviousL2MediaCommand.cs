/*
 * Command interface taking the presentation view model; nothing is added to the base.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL2MediaCommand : ICommand<IPresentationViewModel>
{
}
