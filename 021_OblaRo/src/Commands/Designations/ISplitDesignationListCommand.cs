/*
 * Command type with no members of its own that takes an IRecordCommandParameter.
 */
namespace OblaRo.Commands.Designations;

public interface ISplitDesignationListCommand : ICommand<IRecordCommandParameter>
{
}
