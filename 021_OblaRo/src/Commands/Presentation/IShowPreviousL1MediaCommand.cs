/*
 * Command interface with the presentation view model as parameter and no added members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowPreviousL1MediaCommand : ICommand<IPresentationViewModel>
{
}
