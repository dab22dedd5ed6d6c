/*
 * Command type with no members of its own that takes an IEditRecordsCommandParameter.
 */
namespace OblaRo.Commands;

public interface IEditRecordsCommand : ICommand<IEditRecordsCommandParameter>
{
}
