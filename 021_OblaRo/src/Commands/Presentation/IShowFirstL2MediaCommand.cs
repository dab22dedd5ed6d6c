/*
 * Command interface taking the presentation view model as its parameter; it adds no members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IShowFirstL2MediaCommand : ICommand<IPresentationViewModel>
{
}
