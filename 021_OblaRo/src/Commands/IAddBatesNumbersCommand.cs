/*
 * Command type with no members of its own that takes an IRecordCommandParameter.
 */
namespace OblaRo.Commands;

public interface IAddBatesNumbersCommand : ICommand<IRecordCommandParameter>
{
}
