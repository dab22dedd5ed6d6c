/*
 * Command interface taking a ModelLayerItem as its parameter, with no added members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Presentation;

public interface IToggleModelLayerCommand : ICommand<ModelLayerItem>
{
}
