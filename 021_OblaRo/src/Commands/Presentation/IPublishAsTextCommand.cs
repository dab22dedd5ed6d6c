/*
 * Command type with no members of its own that takes an IPublishCommandParameter.
 */
namespace OblaRo.Commands.Presentation;

public interface IPublishAsTextCommand : ICommand<IPublishCommandParameter>
{
}
