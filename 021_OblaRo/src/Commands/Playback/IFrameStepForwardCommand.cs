/*
 * Command type with no members of its own that acts on an ICanvasViewModel.
 */
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

public interface IFrameStepForwardCommand : ICommand<ICanvasViewModel>
{
}
