/*
 * Command type with no members of its own that takes an IExportCommandParameter.
 */
namespace OblaRo.Commands;

public interface IExportCommand : ICommand<IExportCommandParameter>
{
}
