/*
 * Command type with no members of its own that takes a ModelRenderMenuEntry from
 * OblaRo.ViewModels.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public interface ISelectModelRenderQualityCommand : ICommand<ModelRenderMenuEntry>
{
}
