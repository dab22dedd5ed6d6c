/*
 * Command type with no members of its own that takes a ModelEnvironmentItem from
 * OblaRo.ViewModels.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public interface ISelectModelEnvironmentCommand : ICommand<ModelEnvironmentItem>
{
}
