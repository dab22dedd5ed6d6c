/*
 * Command type with no members of its own that takes a ModelClipItem from OblaRo.ViewModels.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public interface ISelectModelClipCommand : ICommand<ModelClipItem>
{
}
