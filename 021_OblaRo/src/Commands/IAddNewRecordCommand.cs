/*
 * Command type with no members of its own that takes an IAddNewRecordCommandParameter.
 */
namespace OblaRo.Commands;

public interface IAddNewRecordCommand : ICommand<IAddNewRecordCommandParameter>
{
}
