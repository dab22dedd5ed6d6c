using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Marker command interface with the presentation view model as its parameter and no members.
/// </summary>
public interface IZoomFullWidthAtTopCommand : ICommand<IPresentationViewModel>
{
}
