using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Command interface taking the presentation view model, declaring no members of its own.
/// </summary>
public interface IZoomFullWidthAtBottomCommand : ICommand<IPresentationViewModel>
{
}
