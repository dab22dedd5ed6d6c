/*
 * Command type with no members of its own that takes an IPresentationViewModel parameter.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Annotations;

public interface IEraseSelectedCommand : ICommand<IPresentationViewModel>
{
}
