/*
 * Command type with no members of its own that takes an ICreateReportCommandParameter.
 */
namespace OblaRo.Commands;

public interface ICreateReportCommand : ICommand<ICreateReportCommandParameter>
{
}
