using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Command interface over the presentation view model; nothing is declared beyond the base.
/// </summary>
public interface IZoomFullCommand : ICommand<IPresentationViewModel>
{
}
