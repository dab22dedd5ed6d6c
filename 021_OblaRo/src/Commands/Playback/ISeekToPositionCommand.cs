/*
 * Parameterless command type; unlike its playback siblings it takes no ICanvasViewModel.
 */
namespace OblaRo.Commands.Playback;

public interface ISeekToPositionCommand : ICommand
{
}
