/*
 * Parameterless command type; unlike the other publish commands it takes no
 * IPublishCommandParameter.
 */
namespace OblaRo.Commands.Presentation;

public interface IPublishOnAirCommand : ICommand
{
}
