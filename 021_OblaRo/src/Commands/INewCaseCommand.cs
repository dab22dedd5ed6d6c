/*
 * Command type with no members of its own that takes a NewCaseCommandParameter.
 */
namespace OblaRo.Commands;

public interface INewCaseCommand : ICommand<NewCaseCommandParameter>
{
}
