/*
 * Command interface over the presentation view model, declaring no further members at all.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowNextL2MediaCommand : ICommand<IPresentationViewModel>
{
}
