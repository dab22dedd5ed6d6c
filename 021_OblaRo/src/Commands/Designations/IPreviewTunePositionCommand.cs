/*
 * Parameterless command type that adds no members to ICommand.
 */
namespace OblaRo.Commands.Designations;

public interface IPreviewTunePositionCommand : ICommand
{
}
