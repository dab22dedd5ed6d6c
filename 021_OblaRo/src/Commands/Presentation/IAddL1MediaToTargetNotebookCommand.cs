/*
 * AddL1MediaToTargetNotebookCommand is registered as a singleton under this type, which itself has
 * no members.
 */
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

public interface IAddL1MediaToTargetNotebookCommand : ICommand<IPresentationViewModel>
{
}
