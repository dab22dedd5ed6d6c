using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Command interface taking the presentation view model as parameter, adding no members.
/// </summary>
public interface IUpdateClipCommand : ICommand<IPresentationViewModel>
{
}
