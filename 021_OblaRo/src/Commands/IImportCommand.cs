/*
 * Command type with no members of its own that takes an IImportCommandParameter.
 */
namespace OblaRo.Commands;

public interface IImportCommand : ICommand<IImportCommandParameter>
{
}
