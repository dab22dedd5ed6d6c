/*
 * Command type with no members of its own that takes an IRecordCommandParameter.
 */
namespace OblaRo.Commands.Presentation;

public interface ISetTargetNotebookCommand : ICommand<IRecordCommandParameter>
{
}
