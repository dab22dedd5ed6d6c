using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Marker interface for a command whose parameter is the presentation view model.
/// </summary>
public interface IZoomFullHeightCommand : ICommand<IPresentationViewModel>
{
}
