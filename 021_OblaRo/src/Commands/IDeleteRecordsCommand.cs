/*
 * Command type with no members of its own that takes an IDeleteRecordsCommandParameter.
 */
namespace OblaRo.Commands;

public interface IDeleteRecordsCommand : ICommand<IDeleteRecordsCommandParameter>
{
}
