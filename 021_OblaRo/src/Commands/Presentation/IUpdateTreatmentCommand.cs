using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Marker command interface typed on the presentation view model, with no members added.
/// </summary>
public interface IUpdateTreatmentCommand : ICommand<IPresentationViewModel>
{
}
